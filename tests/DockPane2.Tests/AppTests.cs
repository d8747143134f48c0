/*
 * Drives the add-in's App through AddinHost. Each test opens models, switches views, runs ribbon
 * commands or raises document events on the host. It then checks App's static state (sndb,
 * currentAction, UserDeclinedInit, the pane flags) and the console text that dialogs print. Each
 * test works inside a using block, so AddinHost resets the settings, the licence and those statics
 * before the test and restores the console after it. Dialog answers must be queued with Answer
 * before the call that prompts, because the prompt reads them from standard input.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using DockPane2;
using Xunit;

/// <summary>The add-in's start and document handlers (App), the pane toggle and the About box.</summary>
public class AppTests
{
    /// <summary>
    /// Tab-separated lines of tag, text and parent: WALLS is a group with empty text and no parent,
    /// and W1 sits under it.
    /// </summary>
    const string Keynotes = "WALLS\t\t\nW1\tGypsum board\tWALLS\n";

    /// <summary>
    /// The same prompt must appear for the second model after the first was declined, and each
    /// model is added to the declined list in turn.
    /// </summary>
    [Fact]
    public void WithALicenceOpeningAModelWithoutADatabasePromptsWhetherOrNotAnotherIsActive()
    {
        using (var h = new AddinHost())
        {
            App.ActivateLicense();
            foreach (string model in new[] { "A.rvt", "B.rvt" })
            {
                // Clearing the captured output makes the Contains check prove that this open
                // printed the prompt, not the previous one.
                h.Out.GetStringBuilder().Clear();
                // The UserDeclinedInit assertion below bears out that answer 4 declines.
                h.Answer("4\n");
                h.Open(model);
                Assert.Contains("StiKeyNotes database has not been initialized for this Revit Model file.", h.Out.ToString());
                Assert.Contains(model, App.UserDeclinedInit);
            }
        }
    }

    /// <summary>
    /// No licence is activated here, because AddinHost deactivated it, so the session is
    /// restricted. Opening a model that has a keynote file still yields a held database, records
    /// the model as declined and prints no initialization prompt.
    /// </summary>
    [Fact]
    public void OpeningAModelWhileRestrictedDeclinesItWithoutPrompting()
    {
        using (var h = new AddinHost())
        {
            h.Open("A.rvt", Keynotes);
            Assert.DoesNotContain("has not been initialized", h.Out.ToString());
            Assert.Contains("A.rvt", App.UserDeclinedInit);
            Assert.NotNull(App.sndb);
        }
    }

    /// <summary>
    /// Registered runs the full Initialize flow per model, so Annex and Tower each get a stored
    /// database. Activating a model's view must swap App.sndb to that model's notes.
    /// </summary>
    [Fact]
    public void OpeningAndSwitchingModelsKeepsADatabasePerModel()
    {
        using (var h = new AddinHost())
        {
            Document annex = h.Registered("Annex.rvt", "A1\tAnnex wall\n");
            Document tower = h.Registered("Tower.rvt", "T1\tTower roof\n");
            h.Host.ActivateView(annex.ActiveView);
            Assert.Equal(new[] { "A1" }, App.sndb.notes.Select(n => n.tag));
            h.Host.ActivateView(tower.ActiveView);
            Assert.Equal(new[] { "T1" }, App.sndb.notes.Select(n => n.tag));

            // A new model declined beside Tower keeps its queued Import, and Tower its notes.
            h.Answer("4\n");
            // The open leaves an Import action queued. DiscardRaisedEvents drops the raised
            // external event so it never runs, and the switch back to Tower shows that Tower's
            // notes were not replaced.
            h.Open("Hall.rvt", "H1\tHall floor\n");
            Assert.Equal(CommandType.Import, App.currentAction.cmdType);
            h.Host.DiscardRaisedEvents();
            h.Host.ActivateView(tower.ActiveView);
            Assert.Equal(new[] { "T1" }, App.sndb.notes.Select(n => n.tag));

            h.Host.ActivateView(annex.ActiveView);
            // Returning to a model that is already registered queues Refresh rather than Import.
            Assert.Equal(CommandType.Refresh, App.currentAction.cmdType);
            // The note is added in memory only. CmdDBStore writes it to Annex's storage, and
            // reading both models back shows that only the active model was written.
            App.sndb.notes.Add(new noteData("A2", "Annex door", "0", "me"));
            h.Host.RunCommand("CmdDBStore");
            Assert.Equal(new[] { "A1", "A2" }, SNDBStorage.ReadDB(annex).notes.Select(n => n.tag));
            Assert.Equal(new[] { "T1" }, SNDBStorage.ReadDB(tower).notes.Select(n => n.tag));
        }
    }

    /// <summary>
    /// This test plays a later session. The model is registered and closed, then the locals are
    /// re-initialized and sndb is cleared, so the add-in holds neither licence nor database.
    /// </summary>
    [Fact]
    public void AnInitializedModelOpenedInARestrictedSessionShowsItsKeynoteTable()
    {
        using (var h = new AddinHost())
        {
            Document a = h.Registered("A.rvt", Keynotes);
            h.Host.CloseDocument(a);
            // Revit started again: unlicensed, with no database held.
            h.Call("InitializeLocals", h.Host.ControlledUI);
            App.sndb = null;

            h.Open("A.rvt");
            // Opening the model queues Retrieve, and the block below runs that action's steps by
            // hand in the same order.
            Assert.Equal(CommandType.Retrieve, App.currentAction.cmdType);
            // The Retrieve action's steps, as ExternalEventSKN runs them.
            using (Transaction t = new Transaction(a, "Update Keynotes Panel"))
            {
                t.Start();
                CmdDBRetrive.go(a);
                CmdDBImport.go(a);
                CmdDBExport.go(a);
                Util.RefreshRevitKeynoteTable(a);
                t.Commit();
            }
            // The notes come from the model's stored database in tag order: W1 comes before WALLS
            // because '1' sorts before 'A'.
            Assert.Equal(new[] { "W1", "WALLS" }, App.sndb.notes.Select(n => n.tag));
        }
    }

    /// <summary>
    /// A .rfa family is not a project, so activating its view drops the held database and hides the
    /// pane.
    /// </summary>
    [Fact]
    public void SwitchingToAFamilyHidesThePaneAndDropsTheDatabase()
    {
        using (var h = new AddinHost())
        {
            h.Open("A.rvt");
            Document family = new Document(h.Host.Application, Path.Combine(h.Dir, "Door.rfa"));
            h.Host.ActivateView(family.ActiveView);
            Assert.Null(App.sndb);
            Assert.False(h.Host.ControlledUI.GetDockablePane(App.paneId).IsShown());
        }
    }

    /// <summary>
    /// Three triggers are tried: loading keynotes, a plain transaction and a sync with central.
    /// Before each one cmdType is reset to Wait, so the assertion after it shows only what that
    /// trigger set. Only the first and the last queue Sync, and each raises exactly one external
    /// event.
    /// </summary>
    [Fact]
    public void KeynotingSettingsAndSynchronizeWithCentralEachQueueASync()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Open("A.rvt");
            // Drops the events raised by the open, so the later count covers only the keynote
            // load.
            h.Host.DiscardRaisedEvents();
            App.currentAction.cmdType = CommandType.Wait;
            h.Host.LoadKeynotes(doc, h.File("other.txt", Keynotes));
            Assert.Equal(CommandType.Sync, App.currentAction.cmdType);
            Assert.Equal(1, h.Host.DiscardRaisedEvents());

            App.currentAction.cmdType = CommandType.Wait;
            using (Transaction t = new Transaction(doc, "Other change")) { t.Start(); t.Commit(); }
            Assert.Equal(CommandType.Wait, App.currentAction.cmdType);

            // Sync is checked after the WPF failure, which shows that the handler queues Sync and
            // raises its event before it reaches the status line.
            AddinHost.ThenNeedsWpf(() => h.Host.Application.RaiseDocumentSynchronizedWithCentral(doc));
            Assert.Equal(CommandType.Sync, App.currentAction.cmdType);
            Assert.Equal(1, h.Host.DiscardRaisedEvents());
        }
    }

    /// <summary>
    /// A model with an empty path is unsaved. Its first SaveAs initializes it: sndb is set, the
    /// restricted session records the model as declined, and DB_lookup maps the file name to that
    /// same database object.
    /// </summary>
    [Fact]
    public void ANewModelsFirstSaveInitializesIt()
    {
        using (var h = new AddinHost())
        {
            // DocumentCreated names the WPF pane, so the test attaches the one-shot save handlers
            // as it does.
            Document doc = new Document(h.Host.Application, "");
            // The save handlers are private, so they are found by reflection and bound to this App
            // instance.
            MethodInfo saved = typeof(App).GetMethod("Application_DocumentSaved", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo savedAs = typeof(App).GetMethod("Application_DocumentSavedAs", BindingFlags.NonPublic | BindingFlags.Instance);
            doc.DocumentSaved += (EventHandler<DocumentSavedEventArgs>)saved.CreateDelegate(typeof(EventHandler<DocumentSavedEventArgs>), h.App);
            doc.DocumentSavedAs += (EventHandler<DocumentSavedAsEventArgs>)savedAs.CreateDelegate(typeof(EventHandler<DocumentSavedAsEventArgs>), h.App);

            AddinHost.ThenNeedsWpf(() => doc.SaveAs(Path.Combine(h.Dir, "New.rvt")));
            Assert.NotNull(App.sndb);
            Assert.Contains("New.rvt", App.UserDeclinedInit);
            Assert.Same(App.sndb, h.App.DB_lookup["New.rvt"]);

            // With sndb cleared, a second save that leaves it null shows that the plain Save no
            // longer initializes the model.
            App.sndb = null;
            doc.Save();
            Assert.Null(App.sndb);
        }
    }

    /// <summary>
    /// The toggle refuses an unsaved model with a message and leaves the pane hidden. Once a saved
    /// model is open, each toggle flips the pane's visibility and HiddenByUser together.
    /// </summary>
    [Fact]
    public void PaneToggleRefusesAnUnsavedModelAndShowsOrHidesThePane()
    {
        using (var h = new AddinHost())
        {
            var pane = h.Host.ControlledUI.GetDockablePane(App.paneId);
            Document unsaved = new Document(h.Host.Application, "");
            h.Host.ActivateView(unsaved.ActiveView);
            h.Host.RunCommand("CmdPaneVisibility");
            Assert.Contains("Please save file before initializing StiKeyNotes.", h.Out.ToString());
            Assert.False(pane.IsShown());

            h.Open("A.rvt");
            Assert.True(pane.IsShown());
            h.Host.RunCommand("CmdPaneVisibility");
            Assert.False(pane.IsShown());
            Assert.True(CmdPaneVisibility.HiddenByUser);
            h.Host.RunCommand("CmdPaneVisibility");
            Assert.True(pane.IsShown());
            Assert.False(CmdPaneVisibility.HiddenByUser);
        }
    }

    /// <summary>
    /// Hiding the pane directly, as a user closing it would, sets HiddenByUser. HideByApp then
    /// leaves HiddenByApp false because the pane is already hidden. After Show, HideByApp does set
    /// HiddenByApp.
    /// </summary>
    [Fact]
    public void APaneTheUserClosedIsRecordedAndNotTakenAsHiddenByTheAddin()
    {
        using (var h = new AddinHost())
        {
            h.Open("A.rvt");
            var pane = h.Host.ControlledUI.GetDockablePane(App.paneId);
            pane.Hide();
            Assert.True(CmdPaneVisibility.HiddenByUser);
            CmdPaneVisibility.HideByApp();
            Assert.False(CmdPaneVisibility.HiddenByApp);
            Assert.False(pane.IsShown());

            pane.Show();
            CmdPaneVisibility.HideByApp();
            Assert.True(CmdPaneVisibility.HiddenByApp);
        }
    }

    /// <summary>
    /// AddinHost deactivated the licence, so the About text carries the unlicensed message after
    /// the version line.
    /// </summary>
    [Fact]
    public void AboutBoxWithoutALicenceShowsTheLicensingMessage()
    {
        using (var h = new AddinHost())
        {
            h.Open("A.rvt");
            h.Host.RunCommand("CmdAbout");
            Assert.Contains("StiKeyNotes v1.0.0\n", h.Out.ToString());
            Assert.Contains("Application currently un-licensed.", h.Out.ToString());
        }
    }
}
