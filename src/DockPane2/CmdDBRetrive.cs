/*
 * Reads the keynote database stored in a model into App.sndb. Execute and other callers all go
 * through go, which skips restricted sessions and models whose titles the user declined to
 * initialize.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace DockPane2
{
    [Transaction(TransactionMode.Manual)]
    class CmdDBRetrive : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            go(doc);

            return Result.Succeeded;
        }

        /// <summary>
        /// Retrieve SNDB from doc revit file
        /// </summary>
        /// <param name="doc">revit file</param>
        internal static void go(Document doc)
        {
            App.DebugPrint("==== Retrieve DB Data from Revit file : Restricted=" + App.isRestricted);

            if (App.isRestricted || App.UserDeclinedInit.Contains(doc.Title)) { return; }

            // When the model holds no stored database, ReadDB yields null and the current App.sndb
            // is kept unchanged.
            SNDB tmp = SNDBStorage.ReadDB(doc);
            if (null != tmp) { App.sndb = tmp; return; }
        }
    }
}
