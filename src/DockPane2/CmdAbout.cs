/*
 * Builds and shows an About dialog. It writes fixed header lines, then either license details from
 * App.myLicense or Management.LicensingMessage when no license is loaded. The title and heading
 * come from the PaneTitle string, and the heading adds the app version.
 */
#region Using Directives

using System;
using System.Diagnostics;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using System.Windows.Controls;
using System.Windows;
using DockPane2.Properties;
using Rhino.Licensing;
using DockPane2.Licensing;
using static DockPane2.Licensing.Management;
using Autodesk.Revit.UI.Selection;
#endregion

namespace DockPane2
{
  [Transaction(TransactionMode.Manual)]
  partial class CmdAbout : IExternalCommand
  {
    public Result Execute(
      ExternalCommandData commandData,
      ref string message,
      ElementSet elements)
    {
      string str = "";
      str += "Simple Tabbed & Integrated Keynotes for Revit\n";
      str += "Copyright: 2020 SolviNex LLC\n";
      str += "\n";
      // A null license leads to the licensing message instead, which avoids dereferencing missing
      // license data.
      if(App.myLicense != null) {
      // Floating licenses show the Enterprise attribute, and any other type shows UserEmail.
      if (App.myLicense.LicenseType == LicenseType.Floating)
      {
        str += "Licensed to:       " + App.myLicense.LicenseAttributes["Enterprise"] + "\n";
      }
      else
      {
              str += "Licensed to:       " + App.myLicense.LicenseAttributes["UserEmail"] + "\n";
      }
      str += "License Type:     " + App.myLicense.LicenseType.ToString() + "\n";
      str += "License Expires: " + App.myLicense.LicenseAttributes["LicenseExtend"] + "\n";
      str += "License Key:      " + App.myLicense.UserId.ToString() + "\n";
      } else
      {
        str += Management.LicensingMessage;
      }
      str += "\n";
      str += "For help visit www.notes-help.example/help.";

      TaskDialog dialog = new TaskDialog(BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle));
      dialog.MainInstruction = BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " v" 
        + App.SNDB_version.Truncate(App.SNDB_version.LastIndexOf('.'));
      dialog.MainContent = str;
      dialog.CommonButtons = TaskDialogCommonButtons.Ok;

      // TaskDialog.Show is modal, so the command finishes only after the user dismisses the
      // dialog.
      dialog.Show();
      return Result.Succeeded;
    }
  }
}
