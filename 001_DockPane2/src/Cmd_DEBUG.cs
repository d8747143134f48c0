using DockPane2;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using DialogResult = System.Windows.Forms.DialogResult;

namespace DockPane2
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.ReadOnly)]
    class Cmd_DEBUG : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Imports a database file chosen by the user, then queues a refresh so the pane shows
            // the imported data.
            CmdDBImport.DirectFromFile(CmdDBImport.FileLocationPrompt());
            App.currentAction.cmdType = CommandType.Refresh;
            App.Event.Raise();
            return Result.Succeeded;
        }
    }
}
