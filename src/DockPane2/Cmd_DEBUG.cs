/*
 * Imports keynotes from a file the user picks, then asks the external event handler to refresh the
 * pane inside Revit's API context.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.ServiceModel;
using DockPane2;

namespace DockPane2
{
   [Transaction(TransactionMode.ReadOnly)]
   partial class Cmd_DEBUG : Autodesk.Revit.UI.IExternalCommand
   {
      public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
      {

         CmdDBImport.DirectFromFile(CmdDBImport.FileLocationPrompt());
         App.currentAction.cmdType = CommandType.Refresh;
         // The refresh runs later, when Revit calls the handler, not during this command.
         App.Event.Raise();

         return Result.Succeeded;
      }
   }
}
