using System;
using Autodesk.Revit.UI;

namespace DockPane2
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    class CmdAbout : Autodesk.Revit.UI.IExternalCommand
    {
        const string _description = "A simple keynote manager for Revit.";

        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            bool isDebug = System.Diagnostics.Debugger.IsAttached;

            string tdMessage = "";
            TaskDialog td;

            tdMessage += "Simple Tabbed & Integrated Keynotes for Revit\n";
            tdMessage += "Copyright: 2020 SolviNex LLC\n";
            tdMessage += "\n";

            if (App.myLicense != null)
            {

                // Floating licenses show the enterprise name and other license types show the
                // user's email. A missing attribute key throws from the indexer.
                if (App.myLicense.LicenseType == Rhino.Licensing.LicenseType.Floating)
                {
                    tdMessage += "Licensed to:       " + App.myLicense.LicenseAttributes["Enterprise"] + "\n";
                }
                else
                {
                    tdMessage += "Licensed to:       " + App.myLicense.LicenseAttributes["UserEmail"] + "\n";
                }
                tdMessage += "License Type:     " + App.myLicense.LicenseType.ToString() + "\n";
                tdMessage += "License Expires: " + App.myLicense.LicenseAttributes["LicenseExtend"] + "\n";
                tdMessage += "License Key:      " + App.myLicense.UserId.ToString() + "\n";
            }
            else
            {
                // Without a validator, the licensing module's status text is shown in place of the
                // license details.
                tdMessage += Licensing.Management.LicensingMessage;
            }
            tdMessage += "\n";
            tdMessage += "For help visit www.support-site.example/help.";


            td = new TaskDialog(Properties.Strings.PaneTitle);
            td.MainInstruction = "StiKeyNotes v" + App.SNDB_version + "\n";
            td.MainContent = tdMessage;

            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.Show();
            return Result.Succeeded;


        }
    }
}
