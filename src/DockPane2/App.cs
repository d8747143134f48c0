using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Diagnostics;
using CalvoMex;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Properties = DockPane2.Properties;
using Rhino.Licensing;
using System.Windows.Forms;

namespace DockPane2
{
    /// <summary>
    /// Revit add-in entry point. State is held in statics so commands, the idling handler and the
    /// external event can reach it without an App instance.
    /// </summary>
    partial class App : IExternalApplication
    {
        #region Command State variables

        /// <summary>
        /// Storage for the current action enum and possible the note text parsed
        /// </summary>
        internal static ActionCommand currentAction = new ActionCommand();

        // Revit interceptor: Can monitor revit keystrokes and belay responses when required

        internal static WindowInterceptor _windowsInterceptor = null;

        /// <summary>
        /// A variable that guards activites while the interceptor class is inited.
        /// </summary>
        internal static bool InterceptorRunning = true;
        #endregion

        #region UI variables
        /// <summary>
        /// Set in InitializeLocals before any handler is attached, so every event handler here can
        /// assume it is non-null.
        /// </summary>
        public static UIControlledApplication _uictrlapp;
        /// <summary>
        /// Stores the static instance of the UI variable. This is mostly kept static so that the IDlingHandler can reference
        /// the protected class.
        /// </summary>
        public static UIApplication _uiapp { get; private set; } = null;


        /// <summary>
        /// Static GUID used by the registered DockablePane to track the main SNDB dialog window.
        /// </summary>
        internal static DockablePaneId paneId { get; private set; } = null;

        /// <summary>
        /// Version of the app as declared by the assembly
        /// </summary>
        internal static readonly string SNDB_version = typeof(App).Assembly.GetName().Version.ToString();
        internal static string availableVersion { get; set; } = null;

        /// <summary>
        /// Not used.
        /// </summary>
        static bool _activated = false;

        #endregion

        #region Alternate Revit Constants
        /// <summary>
        /// Emulates a built in Revit command.  Change this Boolean to adjust the preferred behavior.
        /// </summary>
        static readonly bool _place_one_single_instance_then_abort = true;

        /// <summary>
        /// Bucket for actually placed notes. Only retained until they are tagged and Revit's grid is refreshed
        /// </summary>
        public static List<ElementId> _added_element_ids = new List<ElementId>();

        #endregion

        #region Database variables
        internal static string currentUser { get; set; }

        /// <summary>
        /// Per-document SNDB cache keyed by document title. Two open documents with the same title
        /// share one slot, and the later write wins.
        /// </summary>
        internal Dictionary<string, SNDB> DB_lookup { get; private set; }

        /// <summary>
        /// Database object contain current project settings.
        /// </summary>
        internal static SNDB sndb;

        /// <summary>
        /// The selected revit version from which to load settings
        /// </summary>
        internal static string RevitVersionName { get; set; }

        /// <summary>
        /// Object to house StiKeyNotes Data during licensing
        /// </summary>
        internal static LicenseValidator myLicense { get; set; } = null;
        #endregion

        #region Filesystem variables
        /// <summary>
        /// the path containing the plugin, image, and library folders
        /// </summary>
        internal static string installLocation { get; set; } = null;
        #endregion

        /// <summary>
        /// Titles of documents the user chose not to initialize. Once a title is listed,
        /// isRestricted returns true for it and it is skipped in DocumentOpened and NewDocInit.
        /// </summary>
        internal static List<string> UserDeclinedInit { get; set; }

        /// <summary>
        /// Holds the negation of the last observed IsShown, which A_DockableFrameVisibilityChanged
        /// uses to react only to real changes.
        /// </summary>
        static bool lastPaneVisibility = false;
        /// <summary>
        /// True only until the first DebugPrint that actually writes, so the previous session's log
        /// is rotated once per session.
        /// </summary>
        static bool firstload = true;

        /// <summary>
        /// Posts synthetic key messages to a window through the Win32 message queue.
        /// </summary>
        public class Press      // Keyboard routine found online.
        {
            public enum KEYBOARD_MSG : uint
            {
                WM_KEYDOWN = 0x100,
                WM_KEYUP = 0x101
            }

            private enum WH_KEYBOARD_LPARAM : uint
            {
                KEYDOWN = 0x00000001,
                KEYUP = 0xC0000001
            }

            private enum MVK_MAP_TYPE : uint
            {
                VKEY_TO_SCANCODE = 0x00,
                SCANCODE_TO_VKEY = 0x01,
                VKEY_TO_CHAR = 0x02,
                SCANCODE_TO_LR_VKEY = 0x03
            }

            [DllImport("user32.dll", EntryPoint = "MapVirtualKey")]
            private static extern uint MapVirtualKey(uint uCode, uint uMapType);

            [DllImport("USER32.DLL")]
            public static extern bool PostMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam);

            private static void OneKey(IntPtr handle, char letter)
            {
                // Converts the character to its hardware scan code, which goes into bits 16-23 of
                // lParam.
                uint scan_code = MapVirtualKey(letter, (uint)MVK_MAP_TYPE.VKEY_TO_SCANCODE);

                // Repeat count 1 in the low bits. For example, scan code 0x1E gives lParam
                // 0x001E0001.
                uint lParamDown = (uint)WH_KEYBOARD_LPARAM.KEYDOWN | scan_code << 16;
                // KEYUP 0xC0000001 sets the previous-state and transition bits, so 0x1E gives
                // 0xC01E0001.
                uint lParamUp = (uint)WH_KEYBOARD_LPARAM.KEYUP | scan_code << 16;

                // PostMessage queues the message and does not wait for it to be handled, so the
                // key-down and key-up are processed later on the UI thread.
                PostMessage(handle, (uint)KEYBOARD_MSG.WM_KEYDOWN, letter, lParamDown);
                PostMessage(handle, (uint)KEYBOARD_MSG.WM_KEYUP, letter, lParamUp);
            }

            public static void Keys(string command)
            {
                // Every key goes to the process main window, not to whichever control has focus.
                IntPtr handle = GetRevitWindorPtr();
                foreach (char letter in command)
                {
                    OneKey(handle, letter);
                }
            }
        }

        internal static void ActivateLicense()
        {
            isLicensed = true;
        }

        /// <summary>
        /// Removes any stored license and clears the flag. This runs at every startup, so
        /// isLicensed is false until ActivateLicense is called.
        /// </summary>
        internal static void DeactivateLicense()
        {
            if (myLicense != null)
            {
                myLicense.RemoveExistingLicense();
                myLicense = null;
            }

            isLicensed = false;
        }

        internal static bool isLicensed { get; private set; } = false;

        /// <summary>
        /// Determines if the plugin runs in restricted mode
        /// </summary>
        internal static bool isRestricted
        {
            get
            {
                // The checks run in order and the first match restricts. Unlicensed, the
                // restricted setting, no UIApplication yet, a declined active document, no active
                // document or one without a stored database each return true.
                if (!isLicensed) return true;
                if (Properties.Settings.Default.RestrictedMode) return true;

                // _uiapp stays null until the first Idling event, so the plugin is restricted
                // during startup.
                if (_uiapp == null) return true;

                /// Check for documents that don't support SNKN
                if (_uiapp.ActiveUIDocument != null)
                {
                    if (UserDeclinedInit != null &&
                        UserDeclinedInit.Contains(_uiapp.ActiveUIDocument.Document.Title))
                    { return true; }
                }
                if (_uiapp.ActiveUIDocument == null || !Util.isDatabaseRegistered(_uiapp.ActiveUIDocument.Document)) return true;
                return false;
            }
        }

        internal static void Activate()
        {
        }

        internal static void Deactivate()
        {
            CmdPaneVisibility.HideByApp();
        }

        internal static bool isActive
        { get { return true; } }

        internal static ExternalEvent Event
        {
            get { return _event; }
        }

        private static ExternalEvent _event { get; set; } = null;

        /// <summary>
        /// Runs the first time Revit is Idle and then unregisters itself.
        /// Many of the general initialization steps must wait for this to occur to be able to receive a UIApplication reference
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs e)
        {
            // Unsubscribes on the first call, so this handler runs only once per session.
            _uictrlapp.Idling -= new EventHandler<IdlingEventArgs>(OnIdling);

            // The Idling sender is the UIApplication. This is the earliest point where one is
            // available.
            _uiapp = sender as UIApplication;
        }

        #region Plugin Startup and Shutdown

        public Result OnStartup(UIControlledApplication uiCtrlApp)
        {
            // Must run first, because the subscriptions below dereference _uictrlapp.
            InitializeLocals(uiCtrlApp);

            try
            {
                _uictrlapp.Idling += new EventHandler<IdlingEventArgs>(OnIdling);
                _uictrlapp.ControlledApplication.ApplicationInitialized += new EventHandler<ApplicationInitializedEventArgs>(OnApplicationInitialized);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            SetupDebugControls();

            // The external event is created inside RegisterEventHandlers. Event is null if this
            // step never ran.
            if (RegisterEventHandlers(uiCtrlApp) == Result.Failed)
            { return Result.Failed; }

            return Result.Succeeded;
        }

        /// <summary>
        /// Runs after Revit has finished the loading process.  
        /// Should be safe to create graphical elements like ribbon panes at this point 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            // Window setup and ribbon creation wait until Revit has finished initializing its UI.
            SetupWindowInterceptor();
            BuildRibbonPanel(_uictrlapp);
            // The pane must be registered here, during startup. A DockablePane cannot be
            // registered once a document is open.
            BuildNoteWindow(ref _uictrlapp);

            if (Properties.Settings.Default.B_ReceiveAutoUpdate)
            {
                VersionControl.CheckForUpdates(false);
            }

            if (!Properties.Settings.Default.LicenseSurrendered)
            {
                // Loads the license file from the per-version add-in folder. installLocation
                // already ends with a backslash.
                Licensing.Management.LoadExternalLicense(installLocation + "SN_license.xml");
                Licensing.Management.LicenseCheck();
            }
        }

        #endregion

        /// <summary>
        /// Enumerates some one time methods to setup the plugin GUI or ready engine for running
        /// </summary>
        /// <param name="a"></param>
        private void InitializeLocals(UIControlledApplication a)
        {
            _uictrlapp = a;
            DB_lookup = new Dictionary<string, SNDB>();
            UserDeclinedInit = new List<string>();
            RevitVersionName = a.ControlledApplication.VersionNumber;

            // Gives, for example, %AppData%\Autodesk\Revit\Addins\2020\StiKeyNotes\ for version
            // 2020.
            installLocation = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData) +
                "\\Autodesk\\Revit\\Addins\\" + RevitVersionName + "\\StiKeyNotes\\";

            /// Reset default behaviors
            Properties.Settings.Default.UserDeclinedInit = new StringCollection();
            Properties.Settings.Default.Save();
            // Every session starts unlicensed, so the license check has to activate it again.
            DeactivateLicense();
        }

        #region Revit Event Response Methods

        /// <summary>
        /// General event hook for handling DocumentOpened
        /// </summary>
        internal void Application_DocumentOpened(object sender, DocumentOpenedEventArgs args)
        {
            DebugPrint("==== Application_DocumentOpened");
            if (args.Status == RevitAPIEventStatus.Completed)
            {
                var doc = args.Document;
                // The database of the model that is still active, which go replaces with the
                // opened model's.
                SNDB activeDB = sndb;
                Boolean CheckForInit;

                /// Suppress warning messages if we are in restricted mode to reduce user frustration
                CheckForInit = Properties.Settings.Default.B_PromptForInit && isLicensed && !Properties.Settings.Default.RestrictedMode && !Properties.Settings.Default.LicenseSurrendered;

                if (UserDeclinedInit == null) CmdInitialize.go(doc, CheckForInit);
                else if (!UserDeclinedInit.Contains(doc.Title)) CmdInitialize.go(doc, CheckForInit);

                // When go gave the opened model a database, it is stored under the opened title,
                // where OnViewActivated finds it, and the active model keeps its own until then.
                if (sndb != activeDB)
                {
                    // Remove-then-Add overwrites the entry without the exception that Add throws on
                    // a duplicate key.
                    if (DB_lookup.ContainsKey(doc.Title)) DB_lookup.Remove(doc.Title);
                    DB_lookup.Add(doc.Title, sndb);
                    if (_uiapp != null && _uiapp.ActiveUIDocument != null) sndb = activeDB;
                }

                if (isActive) CmdPaneVisibility.Show();
            }
        }

        private void Application_DocumentCreated(object sender, DocumentCreatedEventArgs e)
        {
            if (e.Status != RevitAPIEventStatus.Completed)
                return;
            var doc = e.Document;
            CmdPaneVisibility.HideByApp();
            noteWindow.ClearNotePane();

            NewDocInit(doc);

            // One-shot hooks. The first save of a new document re-runs initialization and then
            // detaches both of them.
            doc.DocumentSaved += Application_DocumentSaved;
            doc.DocumentSavedAs += Application_DocumentSavedAs;

            Util.UpdateWindowLabel();
        }

        private void Application_DocumentSaved(object sender, DocumentSavedEventArgs args)
        {
            var doc = args.Document;
            // Both handlers detach together, so whichever of Saved or SavedAs fires first handles
            // the document once.
            doc.DocumentSaved -= Application_DocumentSaved;
            doc.DocumentSavedAs -= Application_DocumentSavedAs;

            NewDocInit(doc);
            Util.UpdateWindowLabel();
        }

        private void Application_DocumentSavedAs(object sender, DocumentSavedAsEventArgs args)
        {
            var doc = args.Document;
            doc.DocumentSaved -= Application_DocumentSaved;
            doc.DocumentSavedAs -= Application_DocumentSavedAs;

            NewDocInit(doc);
            Util.UpdateWindowLabel();
        }

        private void Application_DocumentSynced(object sender, DocumentSynchronizedWithCentralEventArgs args)
        {
            var doc = args.Document;

            currentAction.cmdType = CommandType.Sync;
            // Revit API work has to run inside the ExternalEvent handler. Raise only queues it and
            // does not run it immediately.
            Event.Raise();
            Util.UpdateWindowLabel();
        }

        private void NewDocInit(Document doc)
        {
            Boolean CheckForInit;

            CheckForInit = Properties.Settings.Default.B_PromptForInit && isLicensed && !Properties.Settings.Default.RestrictedMode && !Properties.Settings.Default.LicenseSurrendered;

            // We only want to init new files if they aren't in our do not init list.
            if (UserDeclinedInit.Count != 0)
            {
                if (!UserDeclinedInit.Contains(doc.Title)) CmdInitialize.go(doc, CheckForInit);
            }
            else
            {
                CmdInitialize.go(doc, CheckForInit);
            }


            /// Newly created files are not automatically activated.  Check for previously known titles
            /// if the document was saved as.
            if (doc.PathName.Length != 0)
            {
                if (DB_lookup.ContainsKey(doc.Title)) DB_lookup.Remove(doc.Title);
                DB_lookup.Add(doc.Title, sndb);
            }
        }

        /// <summary>
        /// Called when a keynote table is modified
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void ControlledApplication_DocumentChanged_KeynoteTableWatcher(object sender, DocumentChangedEventArgs args)
        {
            /// This event uses the transaction name to determine the actions taken.  This should be pretty
            /// safe since Autodesks programming should be self consistent in naming their commands.

            /// Keynote Table Settings
            if (args.GetTransactionNames().Contains("Keynoting Settings"))
            {
                App.DebugPrint("---- Keynote Settings updated. Syncing to possible changes.");
                currentAction.cmdType = CommandType.Sync;
                Event.Raise();
            }
        }

        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            // No previous view means this is the first view of the session, so there is no
            // document switch to handle.
            if (e.PreviousActiveView == null)
                return;

            // Documents are compared by title, so switching between two files with the same title
            // is not seen as a switch.
            if (e.PreviousActiveView.Document.Title != e.CurrentActiveView.Document.Title)
            {
                try
                {
                    DebugPrint("==== OnViewActivated : Switching documents");
                    DebugPrint("     prev: " + e.PreviousActiveView.Document.Title);
                    DebugPrint("     curr: " + e.CurrentActiveView.Document.Title);


                    /// Check our lookup map for a changed document, used to restore database in event of hazorless saveas
                    if (DB_lookup.ContainsKey(e.PreviousActiveView.Document.Title)) DB_lookup.Remove(e.PreviousActiveView.Document.Title);
                    // The outgoing document's database is saved before sndb is cleared, so it can
                    // be restored when that document becomes active again.
                    DB_lookup.Add(e.PreviousActiveView.Document.Title, sndb);

                    // Cleared so TryGetValue below leaves null when nothing is cached.
                    sndb = null;

                    if (!CmdInitialize.isValidDoc(e.CurrentActiveView.Document))
                    {
                        CmdPaneVisibility.HideByApp();
                        return;
                    }

                    DB_lookup.TryGetValue(e.CurrentActiveView.Document.Title, out sndb);

                    if (sndb == null)
                    {
                        DebugPrint("     DB not found for current view");
                        Boolean CheckForInit;

                        CheckForInit = Properties.Settings.Default.B_PromptForInit && !isRestricted && !Properties.Settings.Default.LicenseSurrendered;

                        CmdInitialize.go(e.CurrentActiveView.Document, CheckForInit);
                    }
                    else if (sndb.settings.initializeDate != Util.GetTimestamp(DateTime.MinValue).ToString())
                    {
                        Activate();
                    }

                    // An action go queued for this model (Register, Retrieve or Import) is kept: its
                    // steps refresh the pane too.
                    if (Event.Raise() == ExternalEventRequest.Accepted) currentAction.cmdType = CommandType.Refresh;

                }
                catch (Exception ex)
                {
                    App.LogError(ex);
                }

                try
                {
                    // Detaching a handler that is not attached does not throw, so this catch
                    // rarely fires.
                    _uictrlapp.ControlledApplication.DocumentChanged -= OnDocumentChanged;
                }
                catch (Exception)
                {
                    DebugPrint("Failed to detach DocumentChanged event handler.");
                }

            }
        }

        /// <summary>
        /// Placement watcher. It collects every new element id and cancels the active Revit command
        /// after the first placement.
        /// </summary>
        public static void OnDocumentChanged(Object sender, DocumentChangedEventArgs e)
        {
            ICollection<ElementId> thingsAdded = e.GetAddedElementIds();
            // The handle is read before any keys are posted. Escape goes to the main window, not
            // to the focused view.
            IntPtr pointer = GetRevitWindorPtr();

            int addedEvents = thingsAdded.Count;

            _added_element_ids.AddRange(thingsAdded);

            // Zero added elements means the change was not a placement, so the command is left
            // running.
            if (_place_one_single_instance_then_abort && 0 < addedEvents)
            {
                // Abort current command, ESC

                const uint VK_ESCAPE = 0x1B;

                // Escape is sent twice to leave a nested command as well as the placement tool
                // itself. Both messages are queued, not handled here.
                Press.PostMessage(pointer, (uint)Press.KEYBOARD_MSG.WM_KEYDOWN, VK_ESCAPE, 0);
                Press.PostMessage(pointer, (uint)Press.KEYBOARD_MSG.WM_KEYDOWN, VK_ESCAPE, 0);

                /// Process cleanup code in timed events later.
                currentAction.cmdType = CommandType.SetNewNote;
                Event.Raise();
            }

            // One-shot handler. It detaches after the first document change of any kind.
            _uictrlapp.ControlledApplication.DocumentChanged -= OnDocumentChanged;
        }

        private static void ProcessWindow(IntPtr hwnd)
        {
            if (InterceptorRunning)
            {
                // Only the first 8 characters of the title are read. "Keynotes" is exactly 8, so
                // any title that starts with it also matches.
                StringBuilder title = new StringBuilder(9);
                Win32.Functions.GetWindowText(hwnd, title, 9);
                // The built-in dialog is closed only while this plugin is placing a note. At other
                // times it stays usable.
                if (title.ToString() == "Keynotes" && currentAction.cmdType == CommandType.PlaceNote)
                {
                    Win32.Functions.SendMessage(hwnd, Win32.Constants.WM_CLOSE, 0, 0);
                    DebugPrint("Dropped Revit Keynote Dialog");
                    DebugPrint("Keynote window processed");
                }
            }
        }
        #endregion

        #region User Interface Method
        private Result RegisterEventHandlers(UIControlledApplication a)
        {
            // Must come before any handler that calls Event.Raise(), or those handlers get a null
            // Event.
            _event = ExternalEvent.Create(new ExternalEventSKN());

            try
            {
                a.ControlledApplication.DocumentOpened += Application_DocumentOpened;
                a.ControlledApplication.DocumentClosed += application_DocumentClosed;
                a.ControlledApplication.DocumentCreated += Application_DocumentCreated;
                a.ControlledApplication.DocumentChanged += ControlledApplication_DocumentChanged_KeynoteTableWatcher;
                a.ControlledApplication.DocumentSynchronizedWithCentral += Application_DocumentSynced;
            }
            catch (Exception)
            {
                return Result.Failed;
            }

            try
            {
                a.ViewActivated += new EventHandler<ViewActivatedEventArgs>(OnViewActivated);
                a.DockableFrameVisibilityChanged += A_DockableFrameVisibilityChanged;
            }
            catch (Exception ex)
            {
                App.LogError(ex);
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        private void application_DocumentClosed(object sender, DocumentClosedEventArgs e)
        {
        }

        private void SetupWindowInterceptor()
        {
            // Watches windows created under Revit's main window and passes each one to
            // ProcessWindow.
            _windowsInterceptor = new WindowInterceptor(Process.GetCurrentProcess().MainWindowHandle, ProcessWindow);
        }

        private void BuildRibbonPanel(UIControlledApplication a)
        {
            RibbonBuilder.AddRibbonPanel(a);
        }

        private void BuildNoteWindow(ref UIControlledApplication a)
        {
            noteWindow = new Page1();
            paneId = new DockablePaneId(new Guid(GUID_pane));
            a.RegisterDockablePane(paneId, BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle), noteWindow);
        }

        #endregion
        #region Log Files

        /// <summary>
        /// Appends a message to the session log when advanced logging is enabled.
        /// </summary>
        internal static void DebugPrint(string message)
        {
            if (!Properties.Settings.Default.B_AdvancedLogging) return;

            string logpath = installLocation + "session.log";

            // Rotates the previous session's log to ".old" once per session. File.Delete does not
            // throw when ".old" is missing.
            if (firstload && System.IO.File.Exists(logpath))
            {
                try
                {
                    System.IO.File.Delete(logpath + ".old");
                    System.IO.File.Move(logpath, logpath + ".old");
                }
                catch (Exception)
                {
                    Util.ErrorMsg("System permission failure: Unable to delete " + logpath +
                        "\nPlease turn off advanced loggging and manually delete the file.");
                }
            }

            // Append mode. The file is created if it does not exist, and the using block closes it
            // anyway.
            using (System.IO.StreamWriter log = new System.IO.StreamWriter(logpath, true))
            {
                log.WriteLine(message);
                log.Close();
            }

            firstload = false;
        }

        internal static void LogError(Exception ex)
        {
            DebugPrint("**** ERROR: " + ex.ToString());
        }
        #endregion


        internal static Page1 noteWindow;
        public static IntPtr GetRevitWindorPtr()
        {
            return (Process.GetCurrentProcess().MainWindowHandle);
        }

        private void SetupDebugControls()
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // Resets all persisted settings whenever a debugger is attached.
                Properties.Settings.Default.Reset();
                // At this point logging still depends on the reset value of B_AdvancedLogging, so
                // these banners may not be written.
                DebugPrint("\n\n====================================================");
                DebugPrint("======      STARTING VERSION " + SNDB_version + "      ======");
                DebugPrint("====================================================");
                Properties.Settings.Default.B_AdvancedLogging = true;
            }
        }
    }
}
