using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using DockPane2;
using DockPane2.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The add-in started on the Revit stand-in the way App.OnStartup does (its private steps; OnStartup
/// itself names Windows Forms), with its pane registered, its ribbon built and Revit idle once.
/// Dialogs print to Out and read their answers from Answer.
/// </summary>
class AddinHost : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    public readonly UIApplication Host = new UIApplication("2017");
    internal readonly App App = new App();
    public readonly string Dir = Directory.CreateTempSubdirectory("dockpane2").FullName;
    public readonly StringWriter Out = new StringWriter();
    readonly TextWriter stdout = Console.Out;

    public AddinHost()
    {
        Console.SetOut(Out);
        Answer("");
        Settings.Default.Reset();
        Settings.Default.UpdateFeedUrl = "http://127.0.0.1:1/version.txt";
        App.sndb = null;
        App.currentAction = new ActionCommand();
        App._added_element_ids.Clear();
        App.DeactivateLicense();
        Set(typeof(App), "lastPaneVisibility", false);
        Set(typeof(CmdPaneVisibility), "HiddenByApp", false);
        Set(typeof(CmdPaneVisibility), "HiddenByUser", false);
        Call("InitializeLocals", Host.ControlledUI);
        Call("RegisterEventHandlers", Host.ControlledUI);
        App.installLocation = Dir + "/";
        var paneId = new DockablePaneId(new Guid(App.GUID_pane));
        Host.ControlledUI.RegisterDockablePane(paneId, "StiKeyNotes", null);
        Set(typeof(App), "paneId", paneId);
        // The buttons are made before the icons, which need WPF.
        Assert.Throws<FileNotFoundException>(() => RibbonBuilder.AddRibbonPanel(Host.ControlledUI));
        Call("OnIdling", Host, new IdlingEventArgs());
    }

    public object Call(string method, params object[] args)
    {
        return typeof(App).GetMethod(method, Any).Invoke(App, args);
    }

    public static void Set(Type type, string member, object value)
    {
        var property = type.GetProperty(member, Any);
        if (property != null) { property.SetValue(null, value); }
        else { type.GetField(member, Any).SetValue(null, value); }
    }

    public static object Get(object target, string field)
    {
        return target.GetType().GetField(field, Any).GetValue(target);
    }

    /// <summary>
    /// Runs a handler that ends by updating the pane's status line, which needs WPF here.
    /// </summary>
    public static void ThenNeedsWpf(Action handler)
    {
        Assert.StartsWith("PresentationFramework", Assert.Throws<FileNotFoundException>(handler).FileName);
    }

    public void Answer(string answers) { Console.SetIn(new StringReader(answers)); }

    public string File(string name, string content)
    {
        string path = Path.Combine(Dir, name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public Document Open(string name, string keynotes = null)
    {
        return Host.OpenDocument(Path.Combine(Dir, name), keynotes == null ? null : File(name + ".txt", keynotes));
    }

    /// <summary>
    /// A licensed, initialized model: the Initialize command with the prompt answered, then the
    /// Register action's steps as ExternalEventSKN runs them (that handler names WPF types).
    /// </summary>
    public Document Registered(string name, string keynotes)
    {
        App.ActivateLicense();
        Document doc = Open(name, keynotes);
        Answer("1\n");
        Host.RunCommand("CmdInitialize");
        Assert.Equal(CommandType.Register, App.currentAction.cmdType);
        RunRegister(doc);
        Host.DiscardRaisedEvents();
        return doc;
    }

    public void RunRegister(Document doc)
    {
        using (Transaction t = new Transaction(doc, "Initialize Note Panel"))
        {
            t.Start();
            CmdInitialize.InitializeLocalDB(doc, App.currentAction.cmdData._active);
            CmdDBImport.go(doc);
            CmdDBExport.go(doc);
            CmdDBStore.go(doc, true);
            Util.RefreshRevitKeynoteTable(doc);
            t.Commit();
        }
    }

    public void Dispose()
    {
        Host.DiscardRaisedEvents();
        Console.SetOut(stdout);
        Settings.Default.Reset();
    }
}
