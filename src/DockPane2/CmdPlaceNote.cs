/*
 * Starts Revit's own user keynote placement tool. go first makes sure App.OnDocumentChanged is
 * subscribed exactly once, since removing and re-adding the handler leaves a single subscription,
 * then posts the command, which Revit runs after the current API call returns.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DockPane2
{
    [Transaction(TransactionMode.Manual)]
    class CmdPlaceNote : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Result.Succeeded;
        }

        internal static void go(UIApplication app)
        {
            App.DebugPrint("  -- CmdPlaceNote.go");
            App._uictrlapp.ControlledApplication.DocumentChanged -= new EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs>(App.OnDocumentChanged);
            App._uictrlapp.ControlledApplication.DocumentChanged += new EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs>(App.OnDocumentChanged);

            RevitCommandId cmd = RevitCommandId.LookupPostableCommandId(PostableCommand.UserKeynote);
             app.PostCommand(cmd);
        }
    }
}
