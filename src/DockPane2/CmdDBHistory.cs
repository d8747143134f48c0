/*
 * Opens the keynote edit history in a modeless WPF window from the static go method. Execute
 * returns Succeeded without opening anything, so only callers of go get the window.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DockPane2
{
    using Res = Properties.Resources;

    [Transaction(TransactionMode.Manual)]
    class CmdDBHistory : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Show returns at once, so each call opens a new window and leaves it running alongside
        /// Revit.
        /// </summary>
        internal static void go()
        {
            EditHistoryWindow editHistoryPane = new EditHistoryWindow();
            Window window = new Window { Content = editHistoryPane };
            window.Show();
        }
    }
}
