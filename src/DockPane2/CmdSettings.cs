/*
 * Opens the settings window modelessly, passing the active document when there is one.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using DockPane2;

namespace DockPane2
{
   [Transaction(TransactionMode.Manual)]
   class CmdSettings : IExternalCommand
   {
      public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
      {
         App.DebugPrint("==== Settings");

         frmSettings settingsWin;
         if (commandData.Application.ActiveUIDocument != null)
         {
            settingsWin = new frmSettings(commandData.Application.ActiveUIDocument.Document);
         }
         else
         {
            settingsWin = new frmSettings();
         }

         // Show rather than a modal dialog returns at once, so the command ends while the window
         // stays open.
         settingsWin.Show();
         return Result.Succeeded;
      }
   }
}
