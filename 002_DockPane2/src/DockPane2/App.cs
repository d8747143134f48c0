#region Namespaces

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using CalvoMex;
using DockPane2.Properties;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Autodesk.Revit.UI.Events;
using Rhino.Licensing;
using DockPane2.Licensing;
using System.Net.Http;
using Http;
using System.Collections.Specialized;
using DockPane2.Notes_Export_Import;
using Autodesk.Revit.DB.Events;
using Settings = DockPane2.Properties.Settings;

#endregion

namespace DockPane2
{
  /// <summary>
  /// Revit add-in entry point that holds the shared state for the open model and routes document,
  /// view and pane events into the keynote panel.
  /// </summary>
  class App : IExternalApplication
  {
    internal const BuildOption buildOption = BuildOption.standard; // <--- Important line for switching builds

    public static UIControlledApplication _uictrlapp;
    internal static Page1 noteWindow;
    internal static SNDB sndb;

    /// <summary>
    /// The licence flag starts false on every startup because InitializeLocals calls
    /// DeactivateLicense; only ActivateLicense sets it.
    /// </summary>
    internal static bool isLicensed { get; private set; }
    internal static void ActivateLicense() { isLicensed = true; }
    /// <summary>
    /// Removes any stored licence before dropping the flag, so a later licence check starts with no
    /// validator and no saved licence.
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
    
    
    public static UIApplication _uiapp { get; private set; }
    internal static DockablePaneId paneId { get; private set; }
    internal static string availableVersion { get; set; } = null;
    internal static string currentUser { get; set; }
    internal Dictionary<string, SNDB> DB_lookup { get; private set; }
    internal static string RevitVersionName { get; set; }
    internal static LicenseValidator myLicense { get; set; } 

    internal static string installLocation { get; set; }
    internal static List<String> UserDeclinedInit { get; set; }

    internal static ActionCommand currentAction = new ActionCommand();
    private static bool _activated = false;
    /// <summary>
    /// True whenever the panel must not edit: unlicensed, restricted mode, no UI application yet,
    /// no active document, a document the user declined by title, or a document with no registered
    /// database.
    /// </summary>
    internal static Boolean isRestricted
    {
      get
      {
        // _uiapp stays null until the first Idling event, so any check made during startup reports
        // restricted.
        if (!isLicensed || Settings.Default.RestrictedMode || _uiapp == null) { return true; } 
        if (_uiapp.ActiveUIDocument != null && UserDeclinedInit != null)
          { if (UserDeclinedInit.Contains(_uiapp.ActiveUIDocument.Document.Title)) { return true; } }
        if (_uiapp.ActiveUIDocument == null || !Util.isDatabaseRegistered(_uiapp.ActiveUIDocument.Document)) { return true; }
        return false;
      }
    }
    internal static void Activate() { }
    internal static void Deactivate() { CmdPaneVisibility.HideByApp(); }
    internal static Boolean isActive { get { return true; } }
    private static ExternalEvent _event { get; set; }
    internal static ExternalEvent Event { get { return _event; } }
    internal static CalvoMex.WindowInterceptor _windowsInterceptor = null;
    internal static bool InterceptorRunning = true;
    internal static readonly string SNDB_version = typeof(App).Assembly.GetName().Version.ToString();
    internal static string AssemblyCheck = "2017";
    public class Press
    {
      [DllImport("USER32.DLL", SetLastError = false)]
      public static extern bool PostMessage(IntPtr hWnd, uint msg, uint wParam, uint lParam);
      public enum KEYBOARD_MSG : uint
      {
        WM_KEYDOWN = 0x0100, //key down message
        WM_KEYUP = 0x0101 //key up message
      }

      // Map virtual-key codes and scan codes and translate between them
      [DllImport("user32.dll")]
      private static extern uint MapVirtualKey(uint uCode, uint uMapType);

      // Type of mapping for MapVirtualKey
      private enum MVK_MAP_TYPE : uint
      {
        VKEY_TO_SCANCODE = 0x00,  // The uCode parameter is a virtual-key code and is translated into a scan code.If it is a virtual-key code that does not distinguish between left- and right-hand keys, the left-hand scan code is returned.If there is no translation, the function returns 0.
        SCANCODE_TO_VKEY = 0x01,  // The uCode parameter is a scan code and is translated into a virtual-key code that does not distinguish between left- and right-hand keys.If there is no translation, the function returns 0.
        VKEY_TO_CHAR = 0x02,  // The uCode parameter is a virtual-key code and is translated into an unshifted character value in the low-order word of the return value.Dead keys (diacritics) are indicated by setting the top bit of the return value.If there is no translation, the function returns 0.
        SCANCODE_TO_LR_VKEY = 0x03,  // Windows NT/2000/XP: The uCode parameter is a scan code and is translated into a virtual-key code that distinguishes between left- and right-hand keys.If there is no translation, the function returns 0.
      }
      private enum WH_KEYBOARD_LPARAM : uint
      {
        KEYDOWN = 0x00000001,  //bits: 0-15 The repeat count for the current message.The value is the number of times the keystroke is autorepeated as a result of the user holding down the key.If the keystroke is held long enough, multiple messages are sent.However, the repeat count is not cumulative.
        KEYUP = 0xC0000001,  //bits: 0-15 The repeat count for the current message.The value is the number of times the keystroke is autorepeated as a result of the user holding down the key.If the keystroke is held long enough, multiple messages are sent.However, the repeat count is not cumulative.
       }

      /// <summary>
      /// Posts a key down and a key up for one character to the window. The scan code goes into
      /// bits 16 and up of lParam, for example scan code 0x1E becomes 0x001E0001 for key down.
      /// </summary>
      static void OneKey(IntPtr handle, char letter)
      {
        // The character is passed as a virtual-key code, which matches only for digits and
        // upper-case letters.
        uint scancode = MapVirtualKey(letter, (uint)MVK_MAP_TYPE.VKEY_TO_SCANCODE);

        uint keydown = (uint)((uint)WH_KEYBOARD_LPARAM.KEYDOWN | (uint)(scancode << 16));
        uint keyup = (uint)((uint)WH_KEYBOARD_LPARAM.KEYUP | (uint)(scancode << 16));

        PostMessage(handle, (uint)KEYBOARD_MSG.WM_KEYDOWN, letter, keydown);
        PostMessage(handle, (uint)KEYBOARD_MSG.WM_KEYUP, letter, keyup);
      }
      public static void Keys(string command)
      {
        // The keys go to the process main window, so they reach Revit only while that handle is
        // the Revit frame.
        IntPtr handle = GetRevitWindorPtr();

        foreach (char c in command) { OneKey(handle, c); }
      }
    }
    
    /// <summary>
    /// These GUIDs identify stored schemas and the dockable pane in saved models. Changing one
    /// would stop existing models from being read or stop the pane from being found.
    /// </summary>
    internal const string GUID_schema_database = "7D0B6E50-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_schema_notes = "7D0B6E51-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_schema_edits = "7D0B6E52-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_schema_settings = "7D0B6E53-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_settings = "7D0B6E41-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_database = "7D0B6E42-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_pane = "7D0B6E43-777C-11E6-BDF4-0800200C9A66";

    #region Application Intialization
    
    /// <summary>
    /// Resets the per-session state. The declined-initialisation list is cleared both in memory and
    /// in saved settings, so a refusal lasts only for the current session.
    /// </summary>
    private void InitializeLocals(UIControlledApplication a)
    {
      _uictrlapp = a;
      DB_lookup = new Dictionary<string, SNDB>();
      UserDeclinedInit = new List<string>();
      RevitVersionName = a.ControlledApplication.VersionNumber;
      // The log file and licence file are read from this per-version folder under the roaming
      // application data folder.
      installLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Autodesk\\Revit\\Addins\\"
          + RevitVersionName + "\\StiKeyNotes\\";
      Settings.Default.UserDeclinedInit = new StringCollection();
      Settings.Default.Save();
      DeactivateLicense();
    }
    private void SetupDebugControls()
    {
      // With a debugger attached, all user settings are reset to defaults on each start and
      // advanced logging is turned on.
      if (Debugger.IsAttached)
      {
        Settings.Default.Reset();
        DebugPrint("\n\n====================================================");
        DebugPrint("======      STARTING VERSION " + SNDB_version + "      ======");
        DebugPrint("====================================================");
        Settings.Default.B_AdvancedLogging = true;
      }
    }
    private Result RegisterEventHandlers(UIControlledApplication a)
    {
      // The external event is created before the document handlers are attached, because those
      // handlers raise it.
      _event = ExternalEvent.Create(new ExternalEventSKN());
      try
      {
        a.ControlledApplication.DocumentOpened += new EventHandler<DocumentOpenedEventArgs>(Application_DocumentOpened);
        a.ControlledApplication.DocumentClosed += new EventHandler<DocumentClosedEventArgs>(application_DocumentClosed);
        a.ControlledApplication.DocumentCreated += new EventHandler<DocumentCreatedEventArgs>(Application_DocumentCreated);
        a.ControlledApplication.DocumentChanged += new EventHandler<DocumentChangedEventArgs>(ControlledApplication_DocumentChanged_KeynoteTableWatcher);
        a.ControlledApplication.DocumentSynchronizedWithCentral += new EventHandler<DocumentSynchronizedWithCentralEventArgs>(Application_DocumentSynced);
      } catch (Exception) { return Result.Failed; }
      // ViewActivated is attached in its own try block, so it only logs on failure, while a
      // failure in the block above returns without logging.
      try { a.ViewActivated += new EventHandler<ViewActivatedEventArgs>(OnViewActivated); }
      catch (Exception e) { LogError(e); return Result.Failed; }
      return Result.Succeeded;
    }
    private void application_DocumentClosed(object sender, Autodesk.Revit.DB.Events.DocumentClosedEventArgs e)
    {
      
    }

    /// <summary>
    /// Calls the panel when the pane's shown state equals lastPaneVisibility and then stores the
    /// opposite. lastPaneVisibility therefore holds the inverse of the last reported state.
    /// </summary>
    private void A_DockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
    {
      if (_uictrlapp.GetDockablePane(paneId).IsShown() == lastPaneVisibility)
      {
        lastPaneVisibility = !_uictrlapp.GetDockablePane(paneId).IsShown();
        CmdPaneVisibility.NoteWindow_IsVisibleChanged();
      }
    }

    /// <summary>
    /// Runs once. The handler removes itself, and its only job is to capture the UIApplication,
    /// which OnStartup does not provide.
    /// </summary>
    private void OnIdling(object sender, IdlingEventArgs e)
    {
      _uictrlapp.Idling -= OnIdling;
      _uiapp = sender as Autodesk.Revit.UI.UIApplication;
      if (_uiapp != null)
      {
        Autodesk.Revit.UI.UIDocument doc = _uiapp.ActiveUIDocument;
      }
    }
    public Result OnStartup(UIControlledApplication uiCtrlApp)
    {
      // Must run first, because the handlers and settings below rely on _uictrlapp and
      // installLocation.
      InitializeLocals(uiCtrlApp);
      
      try
      {
        _uictrlapp.Idling += new EventHandler<IdlingEventArgs>(OnIdling);
        _uictrlapp.ControlledApplication.ApplicationInitialized += new EventHandler<Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs>(OnApplicationInitialized);
      }
      catch (Exception er) { System.Windows.Forms.MessageBox.Show(er.ToString()); }
      SetupDebugControls();

      if (RegisterEventHandlers(uiCtrlApp) == Result.Failed) { return Result.Failed; }

      return Result.Succeeded;
    }

    /// <summary>
    /// The ribbon, dockable pane and window hook are set up only after Revit has finished starting
    /// up, not inside OnStartup.
    /// </summary>
    public void OnApplicationInitialized(object sender, Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs e)
    {
      RibbonBuilder.AddRibbonPanel(_uictrlapp);
      BuildNoteWindow(ref _uictrlapp);
      if (Settings.Default.B_ReceiveAutoUpdate) { VersionControl.CheckForUpdates(notify: false); }
      // The stored licence is loaded and checked only when the user has not surrendered it.
      // Otherwise the session stays unlicensed.
      if (!Settings.Default.LicenseSurrendered)
      { Licensing.Management.LoadExternalLicense(installLocation + "SN_license.xml");
        Licensing.Management.LicenseCheck();
      }
      
      SetupWindowInterceptor();
    }

    private void SetupWindowInterceptor()
    {
      _windowsInterceptor = new WindowInterceptor(Process.GetCurrentProcess().MainWindowHandle, ProcessWindow);
    }
    public static List<ElementId> _added_element_ids = new List<ElementId>();
    static private readonly bool _place_one_single_instance_then_abort = true;
    /// <summary>
    /// One-shot handler. It records the IDs of added elements and, if any were added, cancels the
    /// placement tool and queues a SetNewNote action. It detaches itself either way.
    /// </summary>
    public static void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
    {
      // Get a list of all Element IDs added to the Revit document.

    ICollection<ElementId> added_ids = e.GetAddedElementIds();

      IntPtr handle = GetRevitWindorPtr();
      int count = added_ids.Count;
      // IDs build up across calls and are never cleared here.
      _added_element_ids.AddRange(added_ids);

      if (_place_one_single_instance_then_abort && 0 < count)
      {
        App.Press.PostMessage(handle, (uint)App.Press.KEYBOARD_MSG.WM_KEYDOWN, (uint)Keys.Escape, 0);
        App.Press.PostMessage(handle, (uint)App.Press.KEYBOARD_MSG.WM_KEYDOWN, (uint)Keys.Escape, 0); // * two to escape from detail item placement
        currentAction.cmdType = CommandType.SetNewNote;
        Event.Raise();
      }

      _uictrlapp.ControlledApplication.DocumentChanged -= OnDocumentChanged;
    }
    /// <summary>
    /// Callback for every intercepted window. While a note is being placed, it closes Revit's own
    /// keynote picker so the panel's choice is used instead.
    /// </summary>
    private static void ProcessWindow(IntPtr hwnd)
    {        
        if (!InterceptorRunning) return;

        // Check the window's caption
        StringBuilder caption = new StringBuilder(9);
        Win32.Functions.GetWindowText(hwnd, caption, 9);

        if (caption.ToString() == "Keynotes")
        {
          if (currentAction.cmdType == CommandType.PlaceNote)
          {
            Win32.Functions.SendMessage(hwnd, Win32.Constants.WM_CLOSE, 0, 0);
            DebugPrint("Dropped Revit Keynote Dialog");
            DebugPrint("Keynote window processed");
          }
        }
    }
    private void ControlledApplication_DocumentChanged_KeynoteTableWatcher(object sender, DocumentChangedEventArgs args)
    {
      // Only a transaction named "Keynoting Settings" triggers a resync. The check depends on
      // Revit's transaction name text, so a different UI language would not match.
      if (args.GetTransactionNames().Contains("Keynoting Settings"))
      { DebugPrint("---- Keynote Settings updated. Syncing to possible changes.");
        App.currentAction.cmdType = CommandType.Sync;
        App.Event.Raise();
      }
    }

    internal void Application_DocumentOpened(object sender, DocumentOpenedEventArgs args)
    {
      DebugPrint("==== Application_DocumentOpened");
      if (args.Status != RevitAPIEventStatus.Completed) { return; }

      Autodesk.Revit.DB.Document doc = args.Document;
      // The lookup is keyed by document title, so two open models with the same title share one
      // entry, and the later one replaces the earlier.
      if (DB_lookup.ContainsKey(doc.Title)) DB_lookup.Remove(doc.Title);
      // Stores the current sndb under the new title before initialisation runs, so the stored
      // value may belong to the previously active model.
      DB_lookup.Add(doc.Title, sndb);
      
      bool b4Prompt = Settings.Default.B_PromptForInit && !isRestricted && !Settings.Default.LicenseSurrendered;

      // Documents the user declined this session are not initialised again.
      if (UserDeclinedInit == null) { CmdInitialize.go(doc, b4Prompt); }
      else if (!UserDeclinedInit.Contains(doc.Title)) { CmdInitialize.go(doc, b4Prompt); }

      if (isActive) { CmdPaneVisibility.Show(false); }
    }

    private void Application_DocumentCreated(object sender, DocumentCreatedEventArgs e)
    {
      if (e.Status != RevitAPIEventStatus.Completed) return;
      Autodesk.Revit.DB.Document doc = e.Document;
      // The pane is hidden and cleared before initialisation, so notes from the previous model are
      // not shown for the new one.
      CmdPaneVisibility.HideByApp();
      noteWindow.ClearNotePane();
      NewDocInit(doc);
      
      // The save handlers are attached per document, so the window label also updates on documents
      // opened after this one.
      doc.DocumentSaved += new EventHandler<DocumentSavedEventArgs>(Application_DocumentSaved);
      doc.DocumentSavedAs += new EventHandler<DocumentSavedAsEventArgs>(Application_DocumentSavedAs);

      Util.UpdateWindowLabel();
    }
    
    private void Application_DocumentSaved(object sender, DocumentSavedEventArgs args) { Util.UpdateWindowLabel(); }
    private void Application_DocumentSavedAs(object sender, DocumentSavedAsEventArgs args) { Util.UpdateWindowLabel(); }
    private void Application_DocumentSynced(object sender, DocumentSynchronizedWithCentralEventArgs args) { Util.UpdateWindowLabel(); }

    private void NewDocInit(Autodesk.Revit.DB.Document doc)
    {
      bool b4Prompt = Settings.Default.B_PromptForInit && !isRestricted && !Settings.Default.LicenseSurrendered;

      if (UserDeclinedInit.Count != 0)
      {
        if (!UserDeclinedInit.Contains(doc.Title))
        { CmdInitialize.go(doc, b4Prompt); }
      }
      else
      {
        CmdInitialize.go(doc, b4Prompt);
      }
      // Unsaved new documents have an empty path and are left out of the lookup.
      if (doc.PathName.Length != 0)
      {
        if (DB_lookup.ContainsKey(doc.Title)) DB_lookup.Remove(doc.Title);
        DB_lookup.Add(doc.Title, sndb);
      }
    }
    private void OnViewActivated(object sender, ViewActivatedEventArgs e)
    {
      // The first view activation has no previous view, and switching views inside the same model
      // needs no database swap. Both return early.
      if (e.PreviousActiveView == null) { return; }

      if (e.PreviousActiveView.Document.Title == e.CurrentActiveView.Document.Title) { return; }
      
      try
      { 
        DebugPrint("==== OnViewActivated : Switching documents");
        DebugPrint("     prev: " + e.PreviousActiveView.Document.Title);
        DebugPrint("     curr: " + e.CurrentActiveView.Document.Title);
        if (DB_lookup.ContainsKey(e.PreviousActiveView.Document.Title))
        {
          DB_lookup.Remove(e.PreviousActiveView.Document.Title);
        }
        // Saves the outgoing model's database under its title before sndb is cleared for the
        // incoming model.
        DB_lookup.Add(e.PreviousActiveView.Document.Title, sndb);

        sndb = null;
        // For a model that cannot be initialised, sndb stays null and the pane is hidden without a
        // refresh.
        if (!CmdInitialize.isValidDoc(e.CurrentActiveView.Document)) { CmdPaneVisibility.HideByApp(); return; }
        DB_lookup.TryGetValue(e.CurrentActiveView.Document.Title, out sndb);
        if (sndb == null)
        {
          DebugPrint("     DB not found for current view");
          bool b4Prompt = Settings.Default.B_PromptForInit && !isRestricted && !Settings.Default.LicenseSurrendered;
          CmdInitialize.go(e.CurrentActiveView.Document, b4Prompt);
        }
        else if (sndb.settings.initializeDate != Util.GetTimestamp(DateTime.MinValue).ToString()) { Activate(); }
        currentAction.cmdType = CommandType.Refresh;
        Event.Raise();
      }
      catch (Exception ex)
      {
        LogError(ex);
      }
      // Removes the one-shot placement handler on every document switch, so a pending placement
      // does not carry over into another model.
      try { _uictrlapp.ControlledApplication.DocumentChanged -= OnDocumentChanged; } catch (Exception) { DebugPrint("Failed to detach DocumentChanged event handler."); }
    }
    #endregion

    #region Application Shutdown
    /// <summary>
    /// Occurs when the add-in application is about to be unloaded, i.e. when Revit closes or • When the 
    /// method GiveMeBack is called. This method is called before the communication process is 
    /// stopped
    /// </summary>
    /// <param name="a"></param>
    /// <returns></returns>
    public Result OnShutdown(UIControlledApplication a)
    {
      _windowsInterceptor.Stop();
      return Result.Succeeded;
    }
    #endregion

    #region General Methods
    private void BuildRibbonPanel(UIControlledApplication a) { RibbonBuilder.AddRibbonPanel(a); }

    private void BuildNoteWindow(ref UIControlledApplication a)
    {
      noteWindow = new Page1();
      paneId = new DockablePaneId(new Guid(GUID_pane));
      a.RegisterDockablePane(paneId, BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle), noteWindow as IDockablePaneProvider);
    }

    private static bool lastPaneVisibility = false;
    

    private static bool firstload = true;
    /// <summary>
    /// Appends to session.log only when advanced logging is on. On the first write of a session,
    /// the previous log is rotated to .old.
    /// </summary>
    internal static void DebugPrint(string message)
    {
      if (!Settings.Default.B_AdvancedLogging) return;
      string location = installLocation + "session.log";

      if (firstload && File.Exists(location))
      {
        try { File.Delete(location + ".old"); File.Move(location, location + ".old"); }
        catch (Exception) { Util.ErrorMsg("System permission failure: Unable to delete " + location + "\nPlease turn off advanced loggging and manually delete the file."); }
      }
            
      using (StreamWriter sw = new StreamWriter(location, true))
      {
        sw.WriteLine(message);
        sw.Close();
      }
      // Set only after a successful write, so a failed rotation is tried again on the next
      // message.
      firstload = false;
    }


    internal static void LogError(Exception ex)
    {
    }
    public static IntPtr GetRevitWindorPtr()
    {
      return Process.GetCurrentProcess().MainWindowHandle;
    }

    #endregion


  }
}
