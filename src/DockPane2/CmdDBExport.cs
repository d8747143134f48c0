using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DockPane2
{
    [Transaction(TransactionMode.Manual)]
    class CmdDBExport : IExternalCommand
    {
        /// <summary>
        /// Queues the Export action, which stores the database and writes the keynote file.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            App.DebugPrint("==== EXPORT.EXECUTE");
            App.currentAction.cmdType = CommandType.Export;
            App.Event.Raise();
            return Result.Succeeded;
        }

        /// <summary>
        /// Writes the active notes to the database's keynote .txt file, one tab-separated line each:
        /// tag, text, parent tag. Without a note file yet, the keynote table's file is used, else a
        /// new file beside the model.
        /// </summary>
        internal static void go(Document doc)
        {
            App.DebugPrint("==== EXPORT.GO");
            string path = App.sndb.settings.noteFilePath;
            if (path == "") { path = Util.GetKeynoteTablePath(doc); }
            if (path == "") { path = Util.PreferredTxtPath(doc); }
            App.sndb.settings.noteFilePath = path;

            using (StreamWriter sw = new StreamWriter(path, false))
            {
                foreach (noteData note in App.sndb.notes.Where(noteData => noteData._active))
                {
                    noteData parent = App.sndb.notes.FirstOrDefault(noteData => noteData._id == note.parent && noteData._active);
                    string text = Properties.Settings.Default.B_SaveToUppercase ? note.note.ToUpper() : note.note;
                    sw.WriteLine(note.tag + "\t" + text + "\t" + (parent == null ? "" : parent.tag));
                }
            }
        }
    }
}
