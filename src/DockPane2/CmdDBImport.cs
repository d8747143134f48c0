using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Forms;

namespace DockPane2
{
    using Res = Properties.Resources;

    [Transaction(TransactionMode.Manual)]
    class CmdDBImport : IExternalCommand
    {
        /// <summary>
        /// Merges a chosen keynote file with the held notes, then writes the result to the model
        /// and the keynote table inside one transaction.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            App.DebugPrint("==== IMPORT.EXECUTE");
            // Runs only while the app is active. Otherwise it shows the inactive-in-model message
            // and still returns Succeeded.
            if (App.isActive)
            {
                Document doc = commandData.Application.ActiveUIDocument.Document;

                string selectedFile = FileLocationPrompt();
                // A cancelled dialog or a missing file returns Cancelled before any transaction is
                // opened.
                if (null == selectedFile) { return Result.Cancelled; }

                using (Transaction t = new Transaction(doc, "Import keynotes from .txt file"))
                {
                    t.Start();
                    // parse appropriate file type into new notelist
                    List<noteData> newNotes = DirectFromFile(selectedFile);

                    // merge noteData into master application (*where sndb notes overrule)
                    newNotes = CmdReconcile.go(newNotes, App.sndb.notes);

                    // make sure newNotes are in alphabetical order by tag
                    //      -- shouldn't be necessary, but it's nice
                    newNotes = newNotes.OrderBy(noteData => noteData.tag).ToList();
                    // The merged list must replace the held notes before storing, because
                    // CmdDBStore writes App.sndb rather than this local list.
                    App.sndb.notes = newNotes;

                    // update Revit Keytable
                    CmdDBStore.go(doc);
                    // If anything throws before Commit, disposing the uncommitted transaction
                    // rolls back the changes made to the model.
                    CmdDBExport.go(doc);

                    // synchronize revit keynotes to .txt file
                    Util.RefreshRevitKeynoteTable(doc);

                    t.Commit();
                    // Refresh is raised only after Commit, so the handler works on the committed
                    // model.
                    App.currentAction.cmdType = CommandType.Refresh;
                    App.Event.Raise();
                }
            }
            else { Util.ErrorMsg(BuildOptionStrings.getString(BuildOptionStrings.StringName.Err_InactiveInModel_2)); }
            return Result.Succeeded;
        }

        /// <summary>
        /// Select keynote .txt file from harddrive
        /// </summary>
        internal static string FileLocationPrompt()
        {
            OpenFileDialog openDlg = new OpenFileDialog();
            openDlg.Title = "File Select : Import Keynote TXT file";
            openDlg.Filter = "TXT Files (*.txt)|*.txt|Keynote files (*.note)|*.note";
            openDlg.FilterIndex = 1;
            openDlg.CheckFileExists = true;
            openDlg.DereferenceLinks = true;
            openDlg.Multiselect = false;
            openDlg.ShowReadOnly = false;
            openDlg.RestoreDirectory = true;

            DialogResult result = openDlg.ShowDialog();

            // Any result other than OK, including Cancel, maps to null, which callers treat as
            // cancelled.
            if (result != System.Windows.Forms.DialogResult.OK) { return null; }

            // Rechecked after the dialog, even though the dialog already required an existing
            // file. A null here also cancels.
            if (!File.Exists(openDlg.FileName))
            {
                Util.InfoMsg2("Invalid Selection", "Unable to open selected file. Please review file in text editor and try again. \n\nFilename: " + openDlg.SafeFileName, true);
                return null;
            }

            return openDlg.FileName;
        }

        /// <summary>
        /// Load in keynote data from elsewhere in the revit file
        /// </summary>
        /// <param name="doc">revit file</param>
        /// <param name="fileName">file from which to import keynotes</param>
        internal static void go(Document doc, string fileName = null)
        {
            App.DebugPrint("==== IMPORT.GO");

            // The keynote table is refreshed before it is read, so the notes are built from its
            // current entries.
            Util.RefreshRevitKeynoteTable(doc);

            List<noteData> notesPackage = new List<noteData>();
            KeyBasedTreeEntryTable dataTable = KeynoteTable.GetKeynoteTable(doc);
            KeyBasedTreeEntries treeFromInRvt = dataTable.GetKeyBasedTreeEntries();

            // autoimport custom keynotes
            if (treeFromInRvt == null)
            {
                App.DebugPrint("     No keynote entries in table");
                // With an empty table, the template file is loaded only while registering, and
                // only when the override setting names an existing file. Otherwise the held notes
                // stay unchanged.
                if (App.currentAction.cmdType == CommandType.Register && Properties.Settings.Default.TXT_SaveLocOverride && File.Exists(Properties.Settings.Default.TXT_SaveLoc))
                {
                    App.DebugPrint("     Importing from template file");
                    notesPackage = DirectFromFile(Properties.Settings.Default.TXT_SaveLoc);
                    // merge noteData into master application (*where sndb notes overrule)
                    notesPackage = CmdReconcile.go(notesPackage, App.sndb.notes);
                    // make sure newNotes are in alphabetical order by tag
                    //      -- shouldn't be necessary, but it's nice
                    notesPackage = notesPackage.OrderBy(noteData => noteData.tag).ToList();
                    App.sndb.notes = notesPackage;
                }
                // Returns whether or not a template was loaded, so an empty table never reaches
                // the parsing below.
                return;
            }

            // get logistical info for import
            List<string> t_key = new List<string>();    // tag
            List<string> t_txt = new List<string>();    // note text
            List<string> t_prt = new List<string>();    // parent tag
            List<long> t_id = new List<long>();         // id
            // Ids are consecutive values from one timestamp, so entries read in one pass get
            // distinct ids, e.g. stamp, stamp+1, stamp+2.
            long stamp = Util.GetTimestamp(DateTime.Now);
            foreach (KeynoteEntry keynote in treeFromInRvt)     // & read into variables
            {
                t_key.Add(keynote.Key);
                t_txt.Add(keynote.KeynoteText);
                t_prt.Add(keynote.ParentKey);
                t_id.Add(stamp++);
            }

            // convert data to workable app format
            string histNote = "Import from .txt (" + App.currentUser + ")";
            long parentID = 0;
            for (int i = 0; i < t_id.Count; i++)
            {
                // Reset on every entry so that a top-level entry does not inherit the previous
                // entry's parent.
                parentID = 0;
                if (t_prt[i] != null && t_prt[i] != "")
                {
                    // A parent key must match a tag read in this same pass. If it does not,
                    // IndexOf returns -1 and the indexer throws.
                    parentID = t_id[t_key.IndexOf(t_prt[i])];
                }
                noteData n = new noteData(t_key[i], t_txt[i], parentID.ToString(), histNote, t_id[i].ToString());
                // The parent tag is kept next to the id so that CmdReconcile can resolve the
                // parent again by tag.
                n.parentTag = t_prt[i];
                notesPackage.Add(n);
            }

            // merge noteData into master application (***where sndb notes overrule)
            notesPackage = CmdReconcile.go(notesPackage, App.sndb.notes);

            // make sure newNotes are in alphabetical order by tag
            //      -- shouldn't be necessary, but it's nice
            notesPackage = notesPackage.OrderBy(noteData => noteData.tag).ToList();
            App.sndb.notes = notesPackage;
        }

        /// <summary>
        /// Read and parse raw keynote data from notepad .txt file
        /// </summary>
        /// <param name="filename">path to file</param>
        /// <returns>list of noteData</returns>
        internal static List<noteData> DirectFromFile(string filename)
        {
            App.DebugPrint("  -- Direct import from .txt file");
            if (!File.Exists(filename)) { return new List<noteData>(); }

            // Each line is tab-separated: tag, note text, then parent tag.
            char[] splits = { '\t' };
            string line;
            string[] raw;
            noteData note;
            string histNote = "Import from .txt (" + App.currentUser + ")";

            List<noteData> notes = new List<noteData>();

            // build up variables
            long stamp = Util.GetTimestamp(DateTime.Now);

            using (System.IO.StreamReader sr = new System.IO.StreamReader(filename))
            {
                while ((line = sr.ReadLine()) != null)              // for each line:
                {
                    raw = line.Split(splits);                       // & split into array
                    // Blank tags and tags over 20 characters drop the whole line. Split always
                    // returns at least one element, so raw[0] exists and case 0 is never reached.
                    if (raw[0].Length == 0 || raw[0].Length > 20) { continue; }   // skip blank lines and lines with keynote too long

                    // The field count decides what is read. 1 gives a tag with empty text, 2 adds
                    // the text, 3 and 4 add a parent tag (a fourth field is ignored). Five or more
                    // fields drop the line.
                    switch (raw.Length)
                    {
                        case 0:
                            break;
                        case 1:
                            // The parent id is left empty here. CmdReconcile fills it from
                            // parentTag for notes not already held.
                            note = new noteData(raw[0], "", "", histNote, (stamp++).ToString());
                            note.parentTag = "";
                            notes.Add(note);
                            break;
                        case 2:
                            note = new noteData(raw[0], raw[1], "", histNote, (stamp++).ToString());
                            note.parentTag = "";
                            notes.Add(note);
                            break;
                        case 3:
                            note = new noteData(raw[0], raw[1], "", histNote, (stamp++).ToString());
                            note.parentTag = raw[2];
                            notes.Add(note);
                            break;
                        case 4:
                            note = new noteData(raw[0], raw[1], "", histNote, (stamp++).ToString());
                            note.parentTag = raw[2];
                            notes.Add(note);
                            break;
                        default:
                            break;
                    };
                }
            }

            notes = notes.OrderBy(noteData => noteData.tag).ToList();

            return notes;
        }
    }
}
