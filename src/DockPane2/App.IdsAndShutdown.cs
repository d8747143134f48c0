/*
 * Holds the add-in's build switch and fixed identifier strings, reacts to dockable pane visibility
 * changes, and stops the window interceptor when the add-in unloads. The visibility handler
 * compares the pane's shown state with the stored lastPaneVisibility flag, so the note window is
 * told about a change only once per change. Shutdown depends on _windowsInterceptor having been
 * set up earlier in the App class.
 */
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
using System.Collections.Specialized;
using Autodesk.Revit.DB.Events;
using Settings = DockPane2.Properties.Settings;

#endregion

namespace DockPane2
{
  partial class App : IExternalApplication
  {

    /// <summary>
    /// Being const, the build choice is fixed at compile time, so switching builds means
    /// rebuilding.
    /// </summary>
    internal const BuildOption buildOption = BuildOption.standard; // <--- Important line for switching builds

    internal static string AssemblyCheck = "2017";

    internal const string GUID_schema_database = "7D0B6E50-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_schema_notes = "7D0B6E51-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_schema_edits = "7D0B6E52-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_schema_settings = "7D0B6E53-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_settings = "7D0B6E41-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_database = "7D0B6E42-777C-11E6-BDF4-0800200C9A66";
    internal const string GUID_pane = "7D0B6E43-777C-11E6-BDF4-0800200C9A66";

    /// <summary>
    /// Notifies only when the shown state equals the flag, then stores the inverse of that state.
    /// For example, shown=true and flag=true notifies and sets flag=false, so a repeated shown=true
    /// event is ignored until the pane is hidden.
    /// </summary>
    private void A_DockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
    {
      if (_uictrlapp.GetDockablePane(paneId).IsShown() == lastPaneVisibility)
      {
        lastPaneVisibility = !_uictrlapp.GetDockablePane(paneId).IsShown();
        CmdPaneVisibility.NoteWindow_IsVisibleChanged();
      }
    }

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
      // Succeeded is returned once Stop returns, whatever the interceptor was doing.
      _windowsInterceptor.Stop();
      return Result.Succeeded;
    }
    #endregion

  }
}
