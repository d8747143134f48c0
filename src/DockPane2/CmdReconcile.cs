using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DockPane2
{
    [Transaction(TransactionMode.ReadOnly)]
    class CmdReconcile : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Align new file notes with current SNDB notes
        /// </summary>
        /// <param name="importedList">importedList</param>
        /// <param name="appList">current notes in the Application</param>
        internal static List<noteData> go(List<noteData> importedList, List<noteData> appList)
        {
            // An empty import returns appList itself, not a copy.
            if (importedList.Count == 0)                                // check existence/validity of importedList
            {
                return appList;
            }

            App.DebugPrint("==== RECONCILE Revit.KeynotesTable with App.SNDB.notes :: App="
                + appList.Count.ToString() + " // Imp=" + importedList.Count.ToString());

            List<noteData> returnNotes = new List<noteData>();

            // The result lists imported notes in import order, followed by held notes whose tags
            // were not imported.
            foreach (noteData importedNote in importedList)                 // iterate incoming notes
			{
                // if matching APP currNote... keep all data from currNote
                noteData currentNote = appList.FirstOrDefault(noteData => noteData.tag == importedNote.tag);
                // A held note with the same tag wins: its id, parent and history are kept. A
                // differing text only adds an edit.
                if(currentNote != null)                                     // - existing note found
                {
                    // if different, updated txt & add edit
                    if (currentNote.note != importedNote.note)
                    {
                        // The fourth argument fills the edit's user field, so this label is stored
                        // as the editor.
                        currentNote.AddEdit(new editData(importedNote.tag, importedNote.note, currentNote.parent, "IMPORT from .txt file"));
                    }
                    returnNotes.Add(currentNote);
                    // This removes the note from the caller's list. Whatever remains there is
                    // appended at the end.
                    appList.Remove(currentNote);
                }

                else                                                        // - new note
                {
                    // update parent ID if parent is found in SNDB
                    string pTag = importedNote.parentTag;
                    // A null, empty or "##ROOT" parent tag means top level, stored as parent id
                    // "0".
                    if (pTag == null || pTag == "" || pTag == "##ROOT")     // parent is root level
                    {
                        importedNote.setParent("0");
                    }
                    else                                                    // parent exists
                    {           // look for parent in APP
                        noteData pNote = App.sndb.notes.FirstOrDefault(noteData => noteData.tag == pTag);        // app
                        if (pNote != null)
                        {
                            importedNote.setParent(pNote._id);
                        }
                        else                                                // look for parent in import file
                        {
                            pNote = importedList.FirstOrDefault(noteData => noteData.tag == pTag);              // import
                            if (pNote != null)
                            {
                                importedNote.setParent(pNote._id);
                            }
                            else                                            // bring to root.. parent not found
                            {
                                // An unknown parent tag moves the note to the top level.
                                importedNote.setParent("0");
                            }
                        }
                    }
                    returnNotes.Add(importedNote);
                }
            }
            returnNotes = returnNotes.Concat(appList).ToList();             // add notes which were 'extras' in the app

            return returnNotes;
        }
    }
}
