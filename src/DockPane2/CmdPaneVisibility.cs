/*
 * Controls whether the add-in's dockable pane is shown, tracking two flags for whether the add-in
 * or the user hid it. Execute lets the pane open only for documents whose path ends in an RVT
 * extension. Otherwise it hides the pane and, for an unsaved document, shows an error. If the
 * add-in is already active, the command toggles the pane. If not, it runs initialisation and shows
 * the pane only when that leaves the add-in active. Show and Hide log exceptions instead of
 * rethrowing them.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Windows.Controls;
using DockPane2;

namespace DockPane2
{
   [Transaction(TransactionMode.Manual)]
   partial class CmdPaneVisibility : IExternalCommand
   {
      /// <summary>
      /// Both flags have private setters, so only this class changes them; Show clears them when it
      /// opens the pane.
      /// </summary>
      internal static bool HiddenByApp { get; private set; }
      internal static bool HiddenByUser { get; private set; }
      public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
      {
         App.DebugPrint("==== CmdPaneVisibility.Execute");

         // Access current selection
         Document thisDoc = commandData.Application.ActiveUIDocument.Document;
         // Takes the text after the last dot. For example, "C:\Jobs\A.rvt" yields "rvt", which
         // passes once uppercased. An empty path splits into one empty part and fails the test.
         string[] pathParts = thisDoc.PathName.Split('.');
         if (pathParts[pathParts.Length - 1].ToUpper() != "RVT")
         {
            // not a doc this app can work with
            App.DebugPrint("     Not an RVT project file, do not allow pane to show");
            CmdPaneVisibility.HideByApp();

            if (thisDoc.PathName.Length == 0) { Util.ErrorMsg(BuildOptionStrings.getString(BuildOptionStrings.StringName.Err_NotSaved)); }
            return Result.Succeeded;
         }

         if (App.isActive)
         {
            CmdPaneVisibility.toggle();
         }
         else
         {
            CmdPaneVisibility.HideByApp();
            // Hide first so a failed initialise leaves the pane closed; the user asked for the
            // pane, so it is then shown whether or not the hide set HiddenByApp.
            CmdInitialize.go(thisDoc, true);
            App.DebugPrint("     (Visibility) Init complete");
            if (App.isActive)
            {
               CmdPaneVisibility.Show(true);
            }
         }
         return Result.Succeeded;
      }

      #region "Pane State Checks"
      internal static void RegisterPane(ref UIControlledApplication uiapp)
      {
      }
      internal static void Show(bool forceShow = false)
      {
         try
         {
            // The first branch covers a pane hidden only by the add-in, or a forced show, and does
            // nothing if the pane is already open. The second branch reopens a pane the user hid
            // and clears both flags. With both flags false and no force, nothing happens.
            if ((HiddenByApp && !HiddenByUser) | forceShow)
            {
               if (!(App._uictrlapp.GetDockablePane(App.paneId).IsShown()))
               {
                  App._uictrlapp.GetDockablePane(App.paneId).Show();
                  CmdPaneVisibility.HiddenByApp = false;
               }
            }
            else if (HiddenByUser && !(App._uictrlapp.GetDockablePane(App.paneId).IsShown()))
            {
               App._uictrlapp.GetDockablePane(App.paneId).Show();
               CmdPaneVisibility.HiddenByApp = false;
               CmdPaneVisibility.HiddenByUser = false;
            }
         }
         catch (Exception e)
         {
            App.LogError(e);
            App.DebugPrint("     Error showing main pane." + "\n" + e.Message);
         }
      }
      private static void Hide()
      {
         try
         {
            // Only hides the pane; neither visibility flag is changed here.
            App._uictrlapp.GetDockablePane(App.paneId).Hide();
         }
         catch (Exception e)
         {
            App.LogError(e);
            App.DebugPrint("     Error hiding main pane." + "\n" + e.Message);
         }
      }
      #endregion

   }
}
