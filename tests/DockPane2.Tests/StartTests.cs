/*
 * Tests what the add-in sets up at start and the services around it. The ribbon is built in
 * AddinHost's constructor. The update check runs over HTTP against a local listener. Management
 * checks the licence through LicenseValidator. The window hook and the keynote placement tool's
 * events are also covered. Tests steer these through Settings.Default (feed URL, stored licence,
 * logging), which AddinHost resets on dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DockPane2;
using DockPane2.Licensing;
using DockPane2.Properties;
using Xunit;

/// <summary>What the start sets up: ribbon, update check, licence check, window hook and keynote placement.</summary>
public class StartTests
{
    /// <summary>
    /// The panel holds eight buttons in this order. Each ClassName resolves to an IExternalCommand
    /// type in the add-in assembly, so Revit can create the command it names.
    /// </summary>
    [Fact]
    public void TheRibbonPanelHoldsAButtonForEachCommand()
    {
        using (var h = new AddinHost())
        {
            RibbonPanel panel = h.Host.ControlledUI.RibbonPanels.Single();
            Assert.Equal("StiKeyNotes", panel.Name);
            var names = panel.GetItems().Select(i => i.Data.ClassName).ToList();
            Assert.Equal(new[] { "CmdInitialize", "CmdPaneVisibility", "CmdDBImport", "CmdDBExport", "CmdDBStore", "CmdDBRetrive", "CmdSettings", "CmdAbout" }
                .Select(c => "DockPane2." + c), names);
            Assert.All(names, n => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(App).Assembly.GetType(n))));
            Assert.Equal("IMPORT .TXT keynote file to database", panel.GetItems()[2].Data.Text);
        }
    }

    /// <summary>
    /// A feed version newer than the installed one yields the "available" message and prints it. An
    /// equal version yields "newest" and prints nothing even with notify set.
    /// </summary>
    [Theory]
    [InlineData("9.1.0.0", "StiKeyNotes v9.1.0.0 is available (installed: v1.0.0.0).")]
    [InlineData("1.0.0.0", "StiKeyNotes v1.0.0.0 is the newest version.")]
    public async Task TheUpdateCheckReadsTheNewestVersionFromTheFeed(string feed, string message)
    {
        using (var h = new AddinHost())
        using (var server = new HttpListener())
        {
            // Binding to port 0 gets a free port from the system, which is released so
            // HttpListener can take it.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            Settings.Default.UpdateFeedUrl = "http://127.0.0.1:" + port + "/version.txt";
            // The check starts before the request is answered, and awaiting GetContextAsync
            // receives the add-in's request. The reply ends in a newline, yet availableVersion
            // must equal the bare version.
            Task<string> check = VersionControl.CheckForUpdates(notify: true);
            HttpListenerContext request = await server.GetContextAsync();
            using (var writer = new StreamWriter(request.Response.OutputStream)) { writer.Write(feed + "\n"); }
            Assert.Equal(message, await check);
            Assert.Equal(feed, App.availableVersion);
            Assert.Equal(feed != "1.0.0.0", h.Out.ToString().Contains(message));
        }
    }

    /// <summary>
    /// The feed URL AddinHost sets cannot be reached, so the check returns an error message and
    /// leaves availableVersion null.
    /// </summary>
    [Fact]
    public async Task TheUpdateCheckReportsAFeedItCannotReach()
    {
        using (var h = new AddinHost())
        {
            App.availableVersion = null;
            Assert.StartsWith("Unable to check for updates:", await VersionControl.CheckForUpdates(fromMenu: true));
            Assert.Null(App.availableVersion);
        }
    }

    /// <summary>
    /// With no stored licence, the first-load check ends unlicensed and restricted without
    /// prompting, and it clears firstLoad.
    /// </summary>
    [Fact]
    public async Task TheStartsLicenceCheckEndsUnlicensedWithoutPrompting()
    {
        using (var h = new AddinHost())
        {
            AddinHost.Set(typeof(Management), "firstLoad", true);
            await Management.LicenseCheck2();
            Assert.False(App.isLicensed);
            Assert.True(App.isRestricted);
            Assert.Equal(false, typeof(Management).GetField("firstLoad", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        }
    }

    /// <summary>
    /// Unsigned, LicenseValidator finds no Signature element; signed with the test's key, the
    /// signature fails against the vendor's public key. Either way the licence file is deleted and
    /// no licence is held.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ALicenceNotSignedWithTheVendorsKeyIsRemoved(bool signed)
    {
        using (var h = new AddinHost())
        {
            var licence = new XmlDocument();
            licence.LoadXml("<license id=\"" + Guid.NewGuid() + "\" type=\"Standard\" expiration=\"2099-01-01\"><name>Tester</name></license>");
            if (signed)
            {
                // Signed with a key of the test's own, not the vendor's.
                using (var key = RSA.Create())
                {
                    // An enveloped signature over the whole document, with Reference(""), appended
                    // to the root: the shape LicenseValidator looks for.
                    var signedXml = new SignedXml(licence) { SigningKey = key };
                    var reference = new Reference("");
                    reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                    signedXml.AddReference(reference);
                    signedXml.ComputeSignature();
                    licence.DocumentElement.AppendChild(licence.ImportNode(signedXml.GetXml(), true));
                }
            }
            string path = h.File("SN_license.xml", licence.OuterXml);
            Settings.Default.LICENSE = licence.OuterXml;
            await Management.LicenseCheck2();
            Assert.False(File.Exists(path));
            Assert.False(App.isLicensed);
            Assert.Null(App.myLicense);
        }
    }

    /// <summary>
    /// With advanced logging on, releasing a lease when no licence service is reachable writes an
    /// error line to session.log in the install location.
    /// </summary>
    [Fact]
    public void ReleasingALeaseWithNoLicenceServiceLogsTheError()
    {
        using (var h = new AddinHost())
        {
            Settings.Default.B_AdvancedLogging = true;
            Management.CancelLeasedLicense();
            Assert.Contains("**** ERROR:", File.ReadAllText(Path.Combine(h.Dir, "session.log")));
        }
    }

    /// <summary>
    /// The file's contents are copied into LICENSE only when LICENSE is empty; a stored licence is
    /// left as it is.
    /// </summary>
    [Fact]
    public void AnExternalLicenceFileIsLoadedOnlyWhenNoLicenceIsStored()
    {
        using (var h = new AddinHost())
        {
            string path = h.File("SN_license.xml", "<license/>");
            Settings.Default.LICENSE = "stored";
            Management.LoadExternalLicense(path);
            Assert.Equal("stored", Settings.Default.LICENSE);
            Settings.Default.LICENSE = "";
            Management.LoadExternalLicense(path);
            Assert.Equal("<license/>", Settings.Default.LICENSE);
        }
    }

    /// <summary>
    /// OnApplicationInitialized sets the hook before failing on the icons, so hook_id is non-zero,
    /// and OnShutdown resets it to zero.
    /// </summary>
    [Fact]
    public void TheWindowHookStartsAtStartUpAndStopsAtShutdown()
    {
        using (var h = new AddinHost())
        {
            // The hook is set first; building the ribbon's icons then needs WPF.
            Assert.Throws<FileNotFoundException>(() => h.App.OnApplicationInitialized(h.Host.Application, new Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs()));
            Assert.NotEqual(IntPtr.Zero, AddinHost.Get(App._windowsInterceptor, "hook_id"));
            h.App.OnShutdown(h.Host.ControlledUI);
            Assert.Equal(IntPtr.Zero, AddinHost.Get(App._windowsInterceptor, "hook_id"));
        }
    }

    /// <summary>
    /// Idling starts the keynote tool. Placing a keynote queues SetNewNote, raises one event and
    /// records the new tag's id. A later transaction that adds an element is not recorded, so the
    /// change handler was detached.
    /// </summary>
    [Fact]
    public void APlacedKeynoteEndsTheToolAndQueuesSetNewNote()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Open("A.rvt");
            App.currentAction.cmdData = new noteData("W1", "Wall", "0", "me");
            App.currentAction.cmdType = CommandType.PlaceNote;
            CmdPlaceNote.go(h.Host);
            h.Host.DiscardRaisedEvents();
            h.Host.Idle();
            Assert.True(h.Host.KeynoteToolRunning);

            IndependentTag tag = h.Host.PlaceKeynote();
            Assert.Equal(CommandType.SetNewNote, App.currentAction.cmdType);
            Assert.Equal(1, h.Host.DiscardRaisedEvents());
            Assert.Equal(new[] { tag.Id }, App._added_element_ids);

            // Detached: a later change is not recorded.
            using (Transaction t = new Transaction(doc, "Other")) { t.Start(); doc.AddElement(new Element("x")); t.Commit(); }
            Assert.Single(App._added_element_ids);
        }
    }

    /// <summary>
    /// A transaction that adds no element leaves PlaceNote queued, raises no event and records
    /// nothing.
    /// </summary>
    [Fact]
    public void AChangeThatAddsNothingLeavesThePlacementRunning()
    {
        using (var h = new AddinHost())
        {
            Document doc = h.Open("A.rvt");
            App.currentAction.cmdType = CommandType.PlaceNote;
            CmdPlaceNote.go(h.Host);
            h.Host.DiscardRaisedEvents();
            using (Transaction t = new Transaction(doc, "Other")) { t.Start(); t.Commit(); }
            Assert.Equal(CommandType.PlaceNote, App.currentAction.cmdType);
            Assert.Equal(0, h.Host.DiscardRaisedEvents());
            Assert.Empty(App._added_element_ids);
        }
    }
}
