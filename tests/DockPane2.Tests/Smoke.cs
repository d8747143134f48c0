using System;
using System.Reflection;
using Autodesk.Revit.UI;
using DockPane2;
using Xunit;

public class Smoke
{
    [Fact]
    public void Start()
    {
        var host = new UIApplication("2017");
        var app = new App();
        typeof(App).GetMethod("InitializeLocals", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { host.ControlledUI });
        typeof(App).GetMethod("RegisterEventHandlers", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { host.ControlledUI });
        DockPane2.Properties.Settings.Default.B_AdvancedLogging = true; System.IO.Directory.CreateDirectory("/tmp/log"); App.installLocation = "/tmp/log/";
        var doc = host.OpenDocument("/tmp/smoke/A.rvt");
        Assert.Contains("A.rvt", App.UserDeclinedInit);
    }
}
