// Stand-in for the Revit API, user interface side (Autodesk.Revit.UI and its Events and Selection
// namespaces). Not Revit: a plain host with only the members the add-in calls. UIApplication is
// also the host itself: the example host and the tests open documents, go idle (which runs the
// raised external events and starts a posted command), run ribbon commands and place keynotes
// through its "host" members. TaskDialog prints itself to standard output and reads the answer
// from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Imitates the Revit user interface API as an in-process host: UIApplication keeps the open,
    /// closed and active documents and raises the document, view and idle events through
    /// ControlledApplication and UIControlledApplication. Raise on an ExternalEvent only adds it to
    /// one static queue, shared by every UIApplication, and nothing runs until Idle empties that
    /// queue in raise order, including events raised by handlers during that loop. After the queue
    /// is empty, Idle turns a posted keynote command into KeynoteToolRunning, so PlaceKeynote needs
    /// a post, then Idle, then one call, which ends the tool again. RunCommand finds a ribbon
    /// button by class name and runs its command through reflection, so the add-in's OnStartup must
    /// have built the ribbon first.
    /// </summary>
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    /// <summary>
    /// Revit's ExternalEventRequest also has Denied and TimedOut; this stub's Raise gives only
    /// Accepted, or Pending when the event is already queued.
    /// </summary>
    public enum ExternalEventRequest { Accepted, Pending }

    /// <summary>Raise queues the handler; the host runs it when idle.</summary>
    public class ExternalEvent
    {
        internal static readonly List<ExternalEvent> raised = new List<ExternalEvent>();
        readonly IExternalEventHandler handler;
        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }
        public ExternalEventRequest Raise()
        {
            if (raised.Contains(this)) { return ExternalEventRequest.Pending; }
            raised.Add(this);
            return ExternalEventRequest.Accepted;
        }
        internal void Run(UIApplication app) { handler.Execute(app); }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public class DockablePaneProviderData
    {
        public object FrameworkElement { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>A registered pane; every change of its visibility raises DockableFrameVisibilityChanged.</summary>
    public class DockablePane
    {
        readonly UIControlledApplication owner;
        bool shown;
        internal DockablePane(UIControlledApplication owner) { this.owner = owner; }
        public bool IsShown() { return shown; }
        public void Show() { SetShown(true); }
        public void Hide() { SetShown(false); }
        void SetShown(bool value)
        {
            if (shown == value) { return; }
            shown = value;
            owner.RaiseDockableFrameVisibilityChanged();
        }
    }

    public enum PostableCommand { UserKeynote }

    public class RevitCommandId
    {
        RevitCommandId(PostableCommand command) { Command = command; }
        internal PostableCommand Command { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) { return new RevitCommandId(command); }
    }

    public class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; }
        public string ToolTip { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonItem
    {
        internal RibbonItem(PushButtonData data) { Data = data; }
        // host
        public PushButtonData Data { get; }
        public string Name { get { return Data.Name; } }
        public string ToolTip { get { return Data.ToolTip; } set { Data.ToolTip = value; } }
        public object Image { get { return Data.Image; } set { Data.Image = value; } }
        public object LargeImage { get { return Data.LargeImage; } set { Data.LargeImage = value; } }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { }
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Only push buttons work here: any other RibbonItemData fails the cast with
        /// InvalidCastException, where Revit's AddItem also takes other item data such as pulldown
        /// and split buttons.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData data)
        {
            var button = new PushButton((PushButtonData)data);
            items.Add(button);
            return button;
        }
        public IList<RibbonItem> GetItems() { return items.ToList(); }
    }

    /// <summary>What the add-in gets at start: the application's events, panes and ribbon.</summary>
    public class UIControlledApplication
    {
        readonly Dictionary<Guid, DockablePane> panes = new Dictionary<Guid, DockablePane>();

        public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }
        public ControlledApplication ControlledApplication { get; }
        // host
        public List<RibbonPanel> RibbonPanels { get; } = new List<RibbonPanel>();

        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            RibbonPanels.Add(panel);
            return panel;
        }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            panes[id.Guid] = new DockablePane(this);
            provider?.SetupDockablePane(new DockablePaneProviderData());
        }

        /// <summary>Null when no pane is registered under the id.</summary>
        public DockablePane GetDockablePane(DockablePaneId id)
        {
            DockablePane pane;
            return id != null && panes.TryGetValue(id.Guid, out pane) ? pane : null;
        }

        internal void RaiseIdling(UIApplication sender) { Idling?.Invoke(sender, new IdlingEventArgs()); }
        internal void RaiseViewActivated(UIApplication sender, View previous, View current) { ViewActivated?.Invoke(sender, new ViewActivatedEventArgs(previous, current)); }
        internal void RaiseDockableFrameVisibilityChanged()
        { DockableFrameVisibilityChanged?.Invoke(this, new DockableFrameVisibilityChangedEventArgs()); }
    }

    public class UIDocument
    {
        readonly UIApplication app;
        internal UIDocument(UIApplication app, Document doc) { this.app = app; Document = doc; }
        public Document Document { get; }
        public View ActiveView
        {
            get { return Document.ActiveView; }
            set { app.ActivateView(value); }
        }
    }

    /// <summary>The running application; also the host that the example and the tests drive.</summary>
    public class UIApplication
    {
        readonly List<Document> documents = new List<Document>();
        readonly Dictionary<string, Document> closed = new Dictionary<string, Document>();
        RevitCommandId posted;

        // host
        public UIApplication(string versionNumber)
        {
            Application = new ControlledApplication(versionNumber);
            ControlledUI = new UIControlledApplication(Application);
        }

        public ControlledApplication Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        /// <summary>
        /// A second post before Idle silently replaces the first in this stub, where Revit throws
        /// when a command is already posted.
        /// </summary>
        public void PostCommand(RevitCommandId commandId) { posted = commandId; }

        // host
        public UIControlledApplication ControlledUI { get; }
        public bool KeynoteToolRunning { get; private set; }

        // host: opens a model (a new, unsaved one for ""), optionally with its keynote file, and activates it;
        // a model closed before is opened again with all it held (its storage and keynote table)
        public Document OpenDocument(string path, string keynoteFile = null)
        {
            Document doc;
            if (!closed.TryGetValue(path, out doc)) { doc = new Document(Application, path); }
            closed.Remove(path);
            if (keynoteFile != null) { LoadKeynotes(doc, keynoteFile); }
            documents.Add(doc);
            if (path.Length == 0) { Application.RaiseDocumentCreated(doc); }
            else { Application.RaiseDocumentOpened(doc); }
            ActivateView(doc.ActiveView);
            return doc;
        }

        // host: closes a model; when it was the active one, the last other open model becomes active
        public void CloseDocument(Document doc)
        {
            documents.Remove(doc);
            if (doc.PathName.Length != 0) { closed[doc.PathName] = doc; }
            Application.RaiseDocumentClosed();
            if (ActiveUIDocument == null || ActiveUIDocument.Document != doc) { return; }
            ActiveUIDocument = null;
            if (documents.Count > 0) { ActivateView(documents[documents.Count - 1].ActiveView); }
        }

        // host: Keynoting Settings: points the keynote table at a file
        public void LoadKeynotes(Document doc, string keynoteFile)
        {
            using (var t = new Transaction(doc, "Keynoting Settings"))
            {
                t.Start();
                doc.KeynoteTable.LoadFrom(ExternalResourceReference.CreateLocalResource(doc, ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable,
                    ModelPathUtils.ConvertUserVisiblePathToModelPath(keynoteFile), PathType.Absolute), null);
                t.Commit();
            }
        }

        // host
        public void ActivateView(View view)
        {
            View previous = ActiveUIDocument?.Document.ActiveView;
            view.Document.ActiveView = view;
            ActiveUIDocument = new UIDocument(this, view.Document);
            ControlledUI.RaiseViewActivated(this, previous, view);
        }

        // host: raises Idling, runs the raised external events, then starts a posted command
        public void Idle()
        {
            ControlledUI.RaiseIdling(this);
            while (ExternalEvent.raised.Count > 0)
            {
                ExternalEvent e = ExternalEvent.raised[0];
                ExternalEvent.raised.RemoveAt(0);
                e.Run(this);
            }
            if (posted != null && posted.Command == PostableCommand.UserKeynote) { KeynoteToolRunning = true; }
            posted = null;
        }

        // host: drops the raised external events without running them; returns how many there were
        public int DiscardRaisedEvents()
        {
            int count = ExternalEvent.raised.Count;
            ExternalEvent.raised.Clear();
            return count;
        }

        // host: the keynote tool places one keynote tag on the wall in the active view
        public IndependentTag PlaceKeynote()
        {
            if (!KeynoteToolRunning) { throw new Autodesk.Revit.Exceptions.InvalidOperationException("The keynote tool is not running."); }
            KeynoteToolRunning = false;
            Document doc = ActiveUIDocument.Document;
            Element wall = new FilteredElementCollector(doc).First(e => e.Name == "Basic Wall");
            using (var t = new Transaction(doc, "Keynote"))
            {
                t.Start();
                var tag = (IndependentTag)doc.AddElement(new IndependentTag(doc.ActiveView, wall));
                t.Commit();
                return tag;
            }
        }

        // host: runs the command of the ribbon button whose class name ends with the given name
        public Result RunCommand(string command)
        {
            PushButtonData data = ControlledUI.RibbonPanels.SelectMany(p => p.GetItems()).Select(i => i.Data)
                .First(d => d.ClassName == command || d.ClassName.EndsWith("." + command));
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(data.ClassName)).First(t => t != null);
            var cmd = (IExternalCommand)Activator.CreateInstance(type, true);
            string message = "";
            return cmd.Execute(new ExternalCommandData(this), ref message, new ElementSet());
        }
    }

    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close, CommandLink1, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 7, CommandLink2, CommandLink3, CommandLink4 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    /// <summary>Prints itself to standard output and reads the chosen link number or button name
    /// from standard input; no answer closes it.</summary>
    public class TaskDialog
    {
        readonly string title;
        readonly List<TaskDialogCommandLinkId> links = new List<TaskDialogCommandLinkId>();
        readonly List<string> lines = new List<string>();

        public TaskDialog(string title) { this.title = title; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingText)
        {
            links.Add(id);
            lines.Add("  [" + (id - TaskDialogCommandLinkId.CommandLink1 + 1) + "] " + mainContent + "\n      " + supportingText.Replace("\n", "\n      "));
        }

        public TaskDialogResult Show()
        {
            Console.WriteLine("=== " + title + " ===");
            if (!string.IsNullOrEmpty(MainInstruction)) { Console.WriteLine(MainInstruction); }
            if (!string.IsNullOrEmpty(MainContent)) { Console.WriteLine(MainContent); }
            lines.ForEach(Console.WriteLine);
            var buttons = Enum.GetValues(typeof(TaskDialogCommonButtons)).Cast<TaskDialogCommonButtons>()
                .Where(b => b != TaskDialogCommonButtons.None && CommonButtons.HasFlag(b)).ToList();
            if (links.Count == 0 && buttons.Count <= 1)
            {
                Console.WriteLine("  [" + CommonButtons + "]");
                return buttons.Count == 0 ? TaskDialogResult.Close : (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), buttons[0].ToString());
            }
            if (buttons.Count > 0) { Console.WriteLine("  [" + string.Join("] [", buttons) + "]"); }
            Console.Write("> ");
            string answer = (Console.In.ReadLine() ?? "").Trim();
            int link;
            if (int.TryParse(answer, out link) && links.Contains(TaskDialogCommandLinkId.CommandLink1 + link - 1))
            { return TaskDialogResult.CommandLink1 + link - 1; }
            TaskDialogCommonButtons chosen = buttons.FirstOrDefault(b => string.Equals(b.ToString(), answer, StringComparison.OrdinalIgnoreCase));
            if (chosen != TaskDialogCommonButtons.None) { return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), chosen.ToString()); }
            return TaskDialogResult.Close;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(View previous, View current) { PreviousActiveView = previous; CurrentActiveView = current; }
        public View PreviousActiveView { get; }
        public View CurrentActiveView { get; }
    }

    public class DockableFrameVisibilityChangedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The namespace's selection; the add-in imports the namespace but calls nothing in it.</summary>
    public class Selection { }
}
