// Example host: does Revit's part and no more. It reads the add-in's .addin manifest, loads the
// assembly, starts the add-in (OnStartup, ApplicationInitialized), opens the model it is given and
// then takes typed lines:
//   run <Command>   run a ribbon button's command, e.g. "run CmdInitialize"
//   place           place a keynote with the keynote tool the add-in started
//   save            save the model
//   idle            let the host go idle (runs the add-in's queued external events)
//   quit
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;

if (args.Length < 2)
{
    Console.WriteLine("usage: Host <DockPane2.addin> <model.rvt> [keynotes.txt]");
    return 2;
}

XElement addin = XDocument.Load(args[0]).Root.Element("AddIn");
string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), addin.Element("Assembly").Value);
Type appType = Assembly.LoadFrom(assemblyPath).GetType(addin.Element("FullClassName").Value, true);
var app = (IExternalApplication)Activator.CreateInstance(appType);
var host = new UIApplication("2017");

try
{
    Console.WriteLine("OnStartup: " + app.OnStartup(host.ControlledUI));
    host.Application.RaiseApplicationInitialized();
    var doc = host.OpenDocument(Path.GetFullPath(args[1]), args.Length > 2 ? Path.GetFullPath(args[2]) : null);
    host.Idle();

    string line;
    while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    {
        string[] words = line.Trim().Split(' ', 2);
        switch (words[0])
        {
            case "run": Console.WriteLine(words[1] + ": " + host.RunCommand(words[1])); break;
            case "place": Console.WriteLine("placed keynote tag " + host.PlaceKeynote().Id); break;
            case "save": doc.Save(); break;
            case "idle": host.Idle(); break;
            default: Console.WriteLine("run <Command> | place | save | idle | quit"); break;
        }
        host.Idle();
    }
    app.OnShutdown(host.ControlledUI);
    return 0;
}
catch (FileNotFoundException e) when (e.FileName != null && (e.FileName.StartsWith("PresentationFramework") || e.FileName.StartsWith("System.Windows.Forms") || e.FileName.StartsWith("PresentationCore")))
{
    // WPF and Windows Forms exist only on Windows: the add-in cannot go further here (README).
    Console.WriteLine("Stopped: the add-in needs " + e.FileName.Split(',')[0] + ", which this machine lacks.");
    return 1;
}
