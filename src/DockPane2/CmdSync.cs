/*
 * A read-only external command whose Execute returns Succeeded without changing anything.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DockPane2
{
    [Transaction(TransactionMode.ReadOnly)]
    class CmdSync : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Result.Succeeded;
        }
    }
}
