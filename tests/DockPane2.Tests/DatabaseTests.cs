/*
 * Tests the keynote database pipeline. It reads tab-separated keynote files (DirectFromFile),
 * merges them into the held notes (CmdReconcile), writes them out (CmdDBExport), stores them in
 * the model and reads them back (CmdDBStore, CmdDBRetrive, SNDBStorage), and works with placed
 * keynote tags (RvtNotes). Most tests start from AddinHost.Registered, which runs the Register
 * steps in one transaction: init local DB, import, export, store, refresh table. Other tests build
 * an SNDB by hand and call a single step, first setting App.currentAction.cmdType because some
 * steps branch on the queued action.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DockPane2;
using DockPane2.Properties;
using Xunit;

/// <summary>The keynote database: initialize, import, export, store and retrieve, placed keynotes.</summary>
public class DatabaseTests
{
    /// <summary>
    /// A WALLS group with W1 and W2 under it, three entries in all.
    /// </summary>
    const string Keynotes = "WALLS\t\t\nW1\tGypsum board\tWALLS\nW2\tConcrete\tWALLS\n";

    /// <summary>
    /// Answer 1 takes the model's own keynote file. The parent tags resolve to the group's _id, and
    /// the top-level note gets parent "0". initializeDate differs from the MinValue timestamp, and
    /// Revit's keynote table is refreshed to all three entries.
    /// </summary>
    [Fact]
    public void InitializingASavedModelMakesADatabaseFromItsKeynoteFile()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Registered("A.rvt", Keynotes);
            Assert.Contains("A local Keynote file was found.", h.Out.ToString());
            Assert.True(Util.isDatabaseRegistered(doc));
            Assert.False(App.isRestricted);
            noteData w1 = App.sndb.notes.Single(n => n.tag == "W1");
            Assert.Equal(App.sndb.notes.Single(n => n.tag == "WALLS")._id, w1.parent);
            Assert.Equal("0", App.sndb.notes.Single(n => n.tag == "WALLS").parent);
            Assert.NotEqual(Util.GetTimestamp(System.DateTime.MinValue).ToString(), App.sndb.settings.initializeDate);
            Assert.Equal(3, KeynoteTable.GetKeynoteTable(doc).GetKeyBasedTreeEntries().Count());
        }
    }

    /// <summary>
    /// The model has no keynote file, so the prompt offers A_Keynotes.txt beside it, named from the
    /// model name without its extension. Answering 4 declines: the model is listed, Import stays
    /// queued and no database is registered.
    /// </summary>
    [Fact]
    public void InitializeOffersANewKeynoteFileWhenTheModelHasNoneAndDecliningListsTheModel()
    {
        using (var h = new AddinHost())
        {
            App.ActivateLicense();
            Document doc = h.Open("A.rvt");
            h.Answer("4\n");
            h.Host.RunCommand("CmdInitialize");
            Assert.Contains(Path.Combine(h.Dir, "A_Keynotes.txt"), h.Out.ToString());
            Assert.Contains("A.rvt", App.UserDeclinedInit);
            Assert.Equal(CommandType.Import, App.currentAction.cmdType);
            Assert.False(Util.isDatabaseRegistered(doc));
        }
    }

    /// <summary>
    /// Only a saved .rvt passes: an empty path (an unsaved model) and a .rfa family are both
    /// refused.
    /// </summary>
    [Fact]
    public void OnlySavedProjectsCanBeInitialized()
    {
        using (var h = new AddinHost())
        {
            Assert.False(CmdInitialize.isValidDoc(new Document(h.Host.Application, "")));
            Assert.False(CmdInitialize.isValidDoc(new Document(h.Host.Application, Path.Combine(h.Dir, "Door.rfa"))));
            Assert.True(CmdInitialize.isValidDoc(new Document(h.Host.Application, Path.Combine(h.Dir, "A.rvt"))));
        }
    }

    [Fact]
    public void DirectFromFileReadsTagTextAndParentAndSkipsBadLines()
    {
        using (var h = new AddinHost())
        {
            // From this input, "B Text A ignored" keeps B with parent tag A and drops the fourth
            // field. "A" alone is kept with empty text. The blank line, the long-tag line and the
            // five-field D line are dropped, and "C No parent" is kept. The result comes back in
            // tag order (A, B, C) rather than file order.
            string file = h.File("in.txt", "B\tText\tA\tignored\nA\n\nTOO_LONG_TAG_123456789\tx\nC\tNo parent\nD\t1\t2\t3\t4\n");
            List<noteData> notes = CmdDBImport.DirectFromFile(file);
            Assert.Equal(new[] { "A", "B", "C" }, notes.Select(n => n.tag));
            Assert.Equal("", notes[0].note);
            Assert.Equal("A", notes[1].parentTag);
            Assert.Equal("No parent", notes[2].note);
            // A missing file yields an empty list rather than an exception.
            Assert.Empty(CmdDBImport.DirectFromFile(Path.Combine(h.Dir, "missing.txt")));
        }
    }

    /// <summary>
    /// W1 is already held, so the same object is kept. Its text takes the imported value, and an
    /// IMPORT edit is added at the front, making two history entries. W2 finds the held WALLS by
    /// tag. F1 sorts before FLOORS yet still finds the imported FLOORS's _id, so parents are
    /// resolved after all notes are read. R1, with no parent, gets "0".
    /// </summary>
    [Fact]
    public void ReconcileKeepsHeldNotesAndFindsParentsByTag()
    {
        using (var h = new AddinHost())
        {
            App.sndb = new SNDB("db");
            var walls = new noteData("WALLS", "", "0", "me");
            var w1 = new noteData("W1", "Old text", walls._id, "me");
            App.sndb.notes.AddRange(new[] { walls, w1 });
            var imported = CmdDBImport.DirectFromFile(h.File("in.txt", "W1\tNew text\tWALLS\nW2\tx\tWALLS\nF1\ty\tFLOORS\nFLOORS\nR1\tz\n"));

            List<noteData> merged = CmdReconcile.go(imported, App.sndb.notes.ToList());
            noteData held = merged.Single(n => n.tag == "W1");
            Assert.Same(w1, held);
            Assert.Equal("New text", held.note);
            Assert.Equal(2, held._editHistory.Count);
            Assert.Equal("IMPORT from .txt file", held._editHistory[0]._user);
            Assert.Equal(walls._id, merged.Single(n => n.tag == "W2").parent);
            Assert.Equal(merged.Single(n => n.tag == "FLOORS")._id, merged.Single(n => n.tag == "F1").parent);
            Assert.Equal("0", merged.Single(n => n.tag == "R1").parent);
            Assert.Contains(walls, merged);
        }
    }

    /// <summary>
    /// The override points the template at a file, and the model was opened without keynotes. An
    /// Import leaves the notes empty, while a queued Register fills them from the template in tag
    /// order.
    /// </summary>
    [Fact]
    public void AnEmptyKeynoteTableImportsTheTemplateOnlyWhileRegistering()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Open("A.rvt");
            Settings.Default.TXT_SaveLocOverride = true;
            Settings.Default.TXT_SaveLoc = h.File("template.txt", Keynotes);
            App.sndb = new SNDB("db");
            App.currentAction.cmdType = CommandType.Import;
            CmdDBImport.go(doc);
            Assert.Empty(App.sndb.notes);
            App.currentAction.cmdType = CommandType.Register;
            CmdDBImport.go(doc);
            Assert.Equal(new[] { "W1", "W2", "WALLS" }, App.sndb.notes.Select(n => n.tag));
        }
    }

    /// <summary>
    /// Export writes the active notes to the model's keynote path, which Open set as A.rvt.txt. The
    /// disabled W2 is left out, and the parent is written by tag, so reading back yields "WALLS".
    /// The uppercase setting upper-cases the note text on the next export.
    /// </summary>
    [Fact]
    public void ExportWritesTheActiveNotesAsAFileThatReadsBack()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Registered("A.rvt", Keynotes);
            App.sndb.notes.Single(n => n.tag == "W2").Disable();
            CmdDBExport.go(doc);
            string file = App.sndb.settings.noteFilePath;
            Assert.Equal(Path.Combine(h.Dir, "A.rvt.txt"), file);
            List<noteData> back = CmdDBImport.DirectFromFile(file);
            Assert.Equal(new[] { "W1", "WALLS" }, back.Select(n => n.tag));
            Assert.Equal("Gypsum board", back[0].note);
            Assert.Equal("WALLS", back[0].parentTag);

            Settings.Default.B_SaveToUppercase = true;
            CmdDBExport.go(doc);
            Assert.Equal("GYPSUM BOARD", CmdDBImport.DirectFromFile(file)[0].note);
        }
    }

    /// <summary>
    /// Store, then Retrieve into a fresh SNDB. Because the in-memory notes were replaced,
    /// everything checked must come from the model's storage: _id, parent, history newest first
    /// with its user, the disabled flag and the note file path.
    /// </summary>
    [Fact]
    public void StoreAndRetrieveKeepNotesFlagsAndHistories()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Registered("A.rvt", Keynotes);
            noteData w1 = App.sndb.notes.Single(n => n.tag == "W1");
            w1.AddEdit(new editData("W1", "Edited", w1.parent, "someone"));
            App.sndb.notes.Single(n => n.tag == "W2").Disable();
            h.Host.RunCommand("CmdDBStore");

            App.sndb = new SNDB("other");
            h.Host.RunCommand("CmdDBRetrive");
            noteData back = App.sndb.notes.Single(n => n.tag == "W1");
            Assert.Equal(w1._id, back._id);
            Assert.Equal(new[] { "Edited", "Gypsum board" }, back._editHistory.Select(e => e._note));
            Assert.Equal("someone", back._editHistory[0]._user);
            Assert.Equal(w1.parent, back.parent);
            Assert.False(App.sndb.notes.Single(n => n.tag == "W2")._active);
            Assert.Equal(Path.Combine(h.Dir, "A.rvt.txt"), App.sndb.settings.noteFilePath);
        }
    }

    /// <summary>
    /// Store and Retrieve do nothing while the model is in UserDeclinedInit or RestrictedMode is
    /// on, so sndb stays empty. Once both are cleared, Retrieve restores the registered notes.
    /// B.rvt was never registered, so ReadDB returns null for it.
    /// </summary>
    [Fact]
    public void RestrictedModeOrADeclinedModelStoresAndRetrievesNothing()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Registered("A.rvt", Keynotes);
            SNDB held = App.sndb;
            App.sndb = new SNDB("empty");
            App.UserDeclinedInit.Add("A.rvt");
            CmdDBStore.go(doc);
            CmdDBRetrive.go(doc);
            Assert.Empty(App.sndb.notes);
            App.UserDeclinedInit.Clear();

            Settings.Default.RestrictedMode = true;
            CmdDBStore.go(doc);
            CmdDBRetrive.go(doc);
            Assert.Empty(App.sndb.notes);
            Settings.Default.RestrictedMode = false;

            CmdDBRetrive.go(doc);
            Assert.Equal(held.notes.Count, App.sndb.notes.Count);
            Assert.Null(SNDBStorage.ReadDB(h.Open("B.rvt")));
        }
    }

    /// <summary>
    /// Three tags are placed with the place-note tool. SetKeynote sets each tag's text,
    /// CountInstances counts tags by key, and GatherReferences returns the matching tags.
    /// UpdateReferences renames every W1 to W1A and leaves W2 alone.
    /// </summary>
    [Fact]
    public void PlacedKeynotesAreSetCountedGatheredAndRenamed()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Open("A.rvt");
            var tags = new[] { PlaceTag(h), PlaceTag(h), PlaceTag(h) };
            using (Transaction t = new Transaction(doc, "Set keynote tag"))
            {
                t.Start();
                RvtNotes.SetKeynote(doc, tags[0].Id, "W1");
                RvtNotes.SetKeynote(doc, tags[1].Id, "W1");
                RvtNotes.SetKeynote(doc, tags[2].Id, "W2");
                Assert.Equal("W1", tags[0].TagText);
                Assert.Equal(2, RvtNotes.CountInstances(doc, "W1"));
                Assert.Equal(new[] { tags[2] }, RvtNotes.GatherReferences(doc, "W2"));

                RvtNotes.UpdateReferences(doc, "W1", "W1A");
                t.Commit();
            }
            Assert.Equal(0, RvtNotes.CountInstances(doc, "W1"));
            Assert.Equal(2, RvtNotes.CountInstances(doc, "W1A"));
            Assert.Equal("W2", tags[2].TagText);
        }
    }

    /// <summary>
    /// Starts the tool, drops its raised event, idles so the tool runs, then places one keynote and
    /// returns its tag.
    /// </summary>
    static IndependentTag PlaceTag(AddinHost h)
    {
        CmdPlaceNote.go(h.Host);
        h.Host.DiscardRaisedEvents();
        h.Host.Idle();
        return h.Host.PlaceKeynote();
    }
}
