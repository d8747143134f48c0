using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using System.Windows;



namespace DockPane2
{
    partial class CmdPaneVisibility : IExternalCommand
    {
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
