/*
 * Creates the add-in's one ribbon panel with eight push buttons, then gives each button an icon
 * read from the assembly's embedded resources. A button's command name does three jobs: it is the
 * button's name, it names the command class that Revit runs, and it names the icon resource.
 * AddRibbonPanel must add every button before SetButtonImages runs, because that step walks the
 * items already on the panel.
 */
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace DockPane2
{
    /// <summary>
    /// Builds the add-in's ribbon panel and loads the icons embedded under Resources/.
    /// </summary>
    internal static class RibbonBuilder
    {
        /// <summary>
        /// Called with the UIControlledApplication that startup hands over. The caption, title and
        /// most tooltips come from BuildOptionStrings, so the panel's text follows the build's
        /// strings.
        /// </summary>
        internal static void AddRibbonPanel(UIControlledApplication a)
        {
            RibbonPanel panel = a.CreateRibbonPanel(BuildOptionStrings.getString(BuildOptionStrings.StringName.RibbonCaption));
            string paneTitle = BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle);

            AddButton(panel, "CmdInitialize", "Initialize", BuildOptionStrings.getString(BuildOptionStrings.StringName.Ribbon_InitTooltip));
            AddButton(panel, "CmdPaneVisibility", paneTitle, "Show or hide the " + paneTitle + " pane.");
            AddButton(panel, "CmdDBImport", BuildOptionStrings.getString(BuildOptionStrings.StringName.Ribbon_ImportText),
                BuildOptionStrings.getString(BuildOptionStrings.StringName.Ribbon_ImportTooltip));
            AddButton(panel, "CmdDBExport", BuildOptionStrings.getString(BuildOptionStrings.StringName.Ribbon_ExportText),
                BuildOptionStrings.getString(BuildOptionStrings.StringName.Ribbon_ExportTooltip));
            AddButton(panel, "CmdDBStore", "Store", "Store the " + paneTitle + " database in the model.");
            AddButton(panel, "CmdDBRetrive", "Retrieve", "Retrieve the " + paneTitle + " database stored in the model.");
            AddButton(panel, "CmdSettings", "Settings", BuildOptionStrings.getString(BuildOptionStrings.StringName.Settings_WindowTitle));
            AddButton(panel, "CmdAbout", "About", "About " + paneTitle);

            // Kept apart from the buttons, because the images are WPF types.
            SetButtonImages(panel);
        }

        private static void AddButton(RibbonPanel panel, string command, string text, string tooltip)
        {
            // The command name becomes the full class name in App's assembly. For example,
            // "CmdAbout" gives App's namespace followed by ".CmdAbout", and Revit must find an
            // IExternalCommand with that exact name when the button is pressed.
            PushButtonData data = new PushButtonData(command, text, typeof(App).Assembly.Location, typeof(App).Namespace + "." + command);
            data.ToolTip = tooltip;
            panel.AddItem(data);
        }

        private static void SetButtonImages(RibbonPanel panel)
        {
            foreach (RibbonItem item in panel.GetItems())
            {
                // This cast holds only while every item on the panel is a push button, as
                // AddRibbonPanel adds. Any other kind of ribbon item would throw
                // InvalidCastException here.
                PushButton button = (PushButton)item;
                // No size suffix is passed, so "CmdAbout" looks for "<App's
                // namespace>.Resources.CmdAbout.png". That one image then serves as both the large
                // and the small icon.
                button.LargeImage = GetBitmapImage(typeof(App).Assembly, IconResourcePath(button.Name));
                button.Image = button.LargeImage;
            }
        }

        internal static BitmapImage GetBitmapImage(Assembly assembly, string path)
        {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            // GetManifestResourceStream gives null when no resource has that name. EndInit then
            // throws, because the image has no source.
            image.StreamSource = assembly.GetManifestResourceStream(path);
            image.EndInit();
            return image;
        }

        /// <summary>
        /// Name of an embedded icon: ("Delete", "16") gives "DockPane2.Resources.Delete16.png".
        /// </summary>
        internal static string IconResourcePath(string name, string size = "")
        {
            return typeof(App).Namespace + ".Resources." + name + size + ".png";
        }
    }
}
