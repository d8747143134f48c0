using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace DockPane2
{
    /// <summary>
    /// Shared helpers: messages through Revit's TaskDialog, timestamps, keynote table and file
    /// locations, and string extensions.
    /// </summary>
    internal static class Util
    {
        internal enum RevitFileTypes
        {
            NonWorkshared,
            WorkshareFile,
            Cloud
        }

        internal static void ErrorMsg(string text)
        {
            App.DebugPrint("     ErrorMsg: " + text);
            TaskDialog dialog = new TaskDialog(BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " - Error");
            dialog.MainInstruction = text;
            dialog.CommonButtons = TaskDialogCommonButtons.Ok;
            dialog.Show();
        }

        internal static void InfoMsg(string text)
        {
            InfoMsg2(BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle), text, false);
        }

        internal static void InfoMsg2(string title, string text, bool showCancel)
        {
            TaskDialog dialog = new TaskDialog(title);
            dialog.MainContent = text;
            dialog.CommonButtons = showCancel ? TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel : TaskDialogCommonButtons.Ok;
            dialog.Show();
        }

        /// <summary>
        /// Ticks of the time; ids of notes and edits are timestamps.
        /// </summary>
        internal static long GetTimestamp(DateTime value)
        {
            return value.Ticks;
        }

        /// <summary>
        /// The time an edit was made, read from its id.
        /// </summary>
        internal static string GetDateTime(this editData edit)
        {
            return new DateTime(long.Parse(edit._id)).ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// The external file of the model's keynote table, or "" when it has none.
        /// </summary>
        internal static string GetKeynoteTablePath(Document doc)
        {
            ExternalFileReference fileReference = KeynoteTable.GetKeynoteTable(doc).GetExternalFileReference();
            if (null == fileReference) { return ""; }
            return ModelPathUtils.ConvertModelPathToUserVisiblePath(fileReference.GetAbsolutePath());
        }

        /// <summary>
        /// A new keynote file goes beside the model: "Model.rvt" gives "Model_Keynotes.txt".
        /// </summary>
        internal static string PreferredTxtPath(Document doc)
        {
            return Path.Combine(Path.GetDirectoryName(doc.PathName), Path.GetFileNameWithoutExtension(doc.PathName) + "_Keynotes.txt");
        }

        /// <summary>
        /// Reloads the keynote table from the database's note file; without one the table stays
        /// as it is.
        /// </summary>
        internal static void RefreshRevitKeynoteTable(Document doc)
        {
            if (App.sndb.settings.noteFilePath == "") { return; }
            App.DebugPrint("  -- Reload keynote table from " + App.sndb.settings.noteFilePath);
            ModelPath notePath = ModelPathUtils.ConvertUserVisiblePathToModelPath(App.sndb.settings.noteFilePath);
            KeynoteTable.GetKeynoteTable(doc).LoadFrom(ExternalResourceReference.CreateLocalResource(doc,
                ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable, notePath, PathType.Absolute),
                new KeyBasedTreeEntriesLoadResults());
        }

        internal static RevitFileTypes ReportCentralFileType(Document doc)
        {
            if (doc.IsModelInCloud) { return RevitFileTypes.Cloud; }
            if (doc.IsWorkshared) { return RevitFileTypes.WorkshareFile; }
            return RevitFileTypes.NonWorkshared;
        }

        /// <summary>
        /// Writes the model and mode to the pane's status line; does nothing before the pane exists.
        /// </summary>
        internal static void UpdateWindowLabel()
        {
            if (null == App.noteWindow) { return; }
            string label = "";
            if (App._uiapp != null && App._uiapp.ActiveUIDocument != null) { label = App._uiapp.ActiveUIDocument.Document.Title; }
            if (App.isRestricted) { label += " (restricted mode)"; }
            SetWindowLabel(label);
        }

        private static void SetWindowLabel(string label)
        {
            App.noteWindow.NotePaneStatus.Text = label;
        }

        /// <summary>
        /// True when the model holds a keynote database.
        /// </summary>
        internal static bool isDatabaseRegistered(Document doc)
        {
            Schema schema = Schema.Lookup(new Guid(App.GUID_schema_database));
            return null != schema && doc.ProjectInformation.GetEntity(schema).IsValid();
        }

        internal static void setCurrentUser()
        {
            App.currentUser = App._uiapp != null ? App._uiapp.Application.Username : Environment.UserName;
        }

        internal static string Truncate(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        internal static string TruncateEllipses(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length) + "...";
        }
    }
}
