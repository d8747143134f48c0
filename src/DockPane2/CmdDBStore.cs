/*
 * Writes App.sndb into the model's storage. Execute wraps the write in its own transaction, while
 * other callers of go must already have one started. The write is skipped for restricted sessions
 * and declined model titles unless forced.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace DockPane2
{
    [Transaction(TransactionMode.Manual)]
    class CmdDBStore : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            // The model's storage can be written only inside a started transaction.
            using (Transaction t = new Transaction(doc, "Store keynote database to model"))
            {
                t.Start();
                go(doc);
                t.Commit();
            }
            return Result.Succeeded;
        }

        internal static void go(Document doc, bool force = false)
        {
            string header = "==== CmdStore to Model DB: Restricted=" + App.isRestricted;
            if (force) { header += "  -- FORCED"; }
            App.DebugPrint(header);

            SNDBStorage storage = new SNDBStorage();

            // The force flag bypasses both the restriction check and the declined-title check.
            if (force)
            {
                storage.WriteDB(doc, App.sndb);
            }
            else
            {
                if (!App.isRestricted && !App.UserDeclinedInit.Contains(doc.Title))
                {
                    storage.WriteDB(doc, App.sndb);
                }
            }
        }
    }
}
