using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using System.Windows;



namespace DockPane2
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    class CmdPaneVisibility : IExternalCommand
    {
        /// <summary>
        /// HiddenByApp means the plugin hid the pane. HiddenByUser means the user closed it, and
        /// then the plugin does not reopen it.
        /// </summary>
        internal static Boolean HiddenByApp { get; private set; } = false;
        internal static Boolean HiddenByUser { get; private set; } = false;


        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            App.DebugPrint("==== CmdPaneVisibility.Execute");
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // Takes the extension after the last dot. An empty PathName yields a single empty
            // piece, which fails the RVT check.
            string[] titlesplit = doc.PathName.Split('.');

            if (titlesplit[titlesplit.Length-1].ToUpper() != "RVT")
            {
                App.DebugPrint("     Not an RVT project file, do not allow pane to show");
                CmdPaneVisibility.HideByApp();
                // An empty path means the document has never been saved.
                if (doc.PathName.Length == 0)
                {
                    Util.ErrorMsg(Properties.Strings.Err_NotSaved);
                }
                return Result.Succeeded;
            }
            if (App.isActive)
            {
                toggle();
            }
            else
            {
                // When not active, the pane stays hidden while initialization runs, and is forced
                // open only if it becomes active afterwards.
                HideByApp();
                CmdInitialize.go(doc, true);
                App.DebugPrint("     (Visibility) Init complete");
                if (App.isActive)
                {
                    Show(false);
                }
                
            }

            return Result.Succeeded;
        }

        internal static void RegisterPane(ref UIControlledApplication uiapp)
        {

        }

        internal static void NoteWindow_IsVisibleChanged()
        {
            if (!App._uictrlapp.GetDockablePane(App.paneId).IsShown())
            {
                /// Check to see if this event was called from the application
                /// or user closing the window.
                if (!HiddenByApp) HiddenByUser = true;
            }
        }



        private static void toggle()
        {
            if (App._uictrlapp.GetDockablePane(App.paneId).IsShown())
            {
                HiddenByUser = true; // We want to respect user, don't show window automatically
                HiddenByApp = false;
                // Toggled by user: Hide, then do not show by application again.
                Hide();
            }
            else
            {
                // Toggled by user: Show, then allow show by app again.
                HiddenByUser = false; HiddenByApp = false;
                Show(true);
            }
        }

        internal static void Show(Boolean forceShow = false)
        {
            try
            {
                // Shows automatically only when the plugin hid the pane and the user did not,
                // unless forceShow is set.
                if ((CmdPaneVisibility.HiddenByApp & !CmdPaneVisibility.HiddenByUser) || forceShow)
                {
                    if (!App._uictrlapp.GetDockablePane(App.paneId).IsShown())
                    {
                        App._uictrlapp.GetDockablePane(App.paneId).Show();
                        CmdPaneVisibility.HiddenByApp = false;
                    }
                }
                else if (CmdPaneVisibility.HiddenByUser && (!App._uictrlapp.GetDockablePane(App.paneId).IsShown()))
                {
                    App._uictrlapp.GetDockablePane(App.paneId).Show();
                    CmdPaneVisibility.HiddenByApp = false;
                    CmdPaneVisibility.HiddenByUser = false;
                }
            }
            catch (Exception ex)
            {
                App.LogError(ex);
                App.DebugPrint("     Error showing main pane.\n" + ex.Message);
            }
        }

        private static void Hide()
        {
            try
            {
                App._uictrlapp.GetDockablePane(App.paneId).Hide();
            }
            catch (Exception ex)
            {
                App.LogError(ex);
                App.DebugPrint("     Error hiding main pane.\n" + ex.Message);
            }
        }

        internal static void HideByApp()
        {
            try
            {
                DockablePane DP =  App._uictrlapp.GetDockablePane(App.paneId); // returns null if not found
                if (DP == null)
                {
                    return;
                }
                // The flag is set only if the pane was actually visible, so hiding an already
                // hidden pane does not mark it as hidden by the plugin.
                if (DP.IsShown())
                {
                    App.DebugPrint("---- hiding by application command");
                    CmdPaneVisibility.HiddenByApp = true;
                }
                Hide();
            }
            catch (Exception ex) /// DockablePane ID does not exist probably
            {
                App.LogError(ex);
                App.DebugPrint("**** Hide NotePane created and error. No Document Loaded.");
            }
        }
    }
}
