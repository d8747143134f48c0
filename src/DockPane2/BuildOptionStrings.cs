/*
 * Maps a fixed set of keys to user-facing text, ribbon labels, a vendor id and schema names. Two
 * tables hold the same key set with different branding. Callers pass a StringName to getString,
 * which reads from the standard table.
 */
using System.Collections.Generic;

namespace DockPane2
{
  class BuildOptionStrings
  {
    /// <summary>
    /// Every member has an entry in both tables. A new member with no entry in the standard table
    /// makes getString return null rather than throw.
    /// </summary>
    internal enum StringName
    {
      PaneTitle,
      CmdMsg_HistoryIntro,
      CmdMsg_Import,
      CmdMsg_Refresh,
      CmdMsg_Retrieve,
      CmdMsg_Sync,
      Err_InactiveInModel,
      Err_InactiveInModel_2,
      Err_InsufficientWrite,
      Err_NotSaved,
      Err_SaveFirst,
      Ribbon_ExportTooltip,
      Ribbon_ExportText,
      Ribbon_ImportTooltip,
      Ribbon_ImportText,
      Ribbon_InitTooltip,
      RibbonCaption,
      Settings_headerBlock,
      Settings_WindowTitle,
      /// <summary>
      /// Plain identifier text, unlike the display strings around it.
      /// </summary>
      VendorID,
      /// <summary>
      /// The schema names come in Edit, Note and Database variants, and each ends in the same
      /// version suffix.
      /// </summary>
      SchemaName_Edit,
      SchemaName_Note,
      SchemaName_Database
    }

    /// <summary>
    /// Index initializers call the indexer setter, so a repeated key would silently overwrite the
    /// earlier value instead of throwing as Add would.
    /// </summary>
    readonly private static Dictionary<StringName, string> standard = new Dictionary<StringName, string>()
    {
      [StringName.PaneTitle] = "StiKeyNotes",
      [StringName.CmdMsg_HistoryIntro] = "View StiKeyNote '",
      [StringName.CmdMsg_Import] = "Opens file explorer window. Select a properly formatted .txt file to import as keynotes within StiKeyNotes environment.",
      [StringName.CmdMsg_Refresh] = "Refresh StiKeyNote database",
      [StringName.CmdMsg_Retrieve] = "Update StiKeyNotes Panel",
      [StringName.CmdMsg_Sync] = "Sync StiKeyNotes with external .TXT file",
      [StringName.Err_InactiveInModel] = "StiKeyNotes is not active in the current model. Please activate StiKeyNotes or edit keynote text file manually",
      [StringName.Err_InactiveInModel_2] = "StiKeyNotes is not yet active in the current model. Please Activate by clicking the StiKeyNotes button within the add-in ribbon prior to loading keynotes.",
      [StringName.Err_InsufficientWrite] = "StiKeyNotes Automatic update cannot continue. Insufficient write priviliges at instlled location.",
      [StringName.Err_NotSaved] = "Please save file before initializing StiKeyNotes.",
      [StringName.Err_SaveFirst] = "",
      [StringName.Ribbon_ExportTooltip] = "Export StiKeyNotes note database to standard, properly formatted Revit Keynotes .txt file. ",
      [StringName.Ribbon_ExportText] = "EXPORT database to .TXT keynote file",
      [StringName.Ribbon_ImportTooltip] = "Import Revit keynotes file into StiKeyNotes. File must be loaded into Revit via the Annotation tab --> Keynoting Settings.",
      [StringName.Ribbon_ImportText] = "IMPORT .TXT keynote file to database",
      [StringName.Ribbon_InitTooltip] = "Initialize StiKeyNotes Database in the current model",
      [StringName.RibbonCaption] = "StiKeyNotes",
      [StringName.Settings_headerBlock] = "StiKeyNotes for Revit",
      [StringName.Settings_WindowTitle] = "StiKeyNotes Settings",
      [StringName.VendorID] = "SLAP",
      [StringName.SchemaName_Edit] = "StiKeyNote_edit_v0",
      [StringName.SchemaName_Note] = "StiKeyNote_keynote_v0",
      [StringName.SchemaName_Database] = "StiKeyNote_main_v0"
    };
    /// <summary>
    /// Same keys as the standard table with alternative branding. Keeping both tables aligned
    /// avoids gaps if lookups are pointed here.
    /// </summary>
    readonly private static Dictionary<StringName, string> quavirio = new Dictionary<StringName, string>()
    {
      [StringName.PaneTitle] = "Quavirio Notes",
      [StringName.CmdMsg_HistoryIntro] = "View Keynote '",
      [StringName.CmdMsg_Import] = "Opens file explorer window. Select a properly formatted .txt file to import as keynotes within Quavirio Keynotes environment.",
      [StringName.CmdMsg_Refresh] = "Refresh Keynotes Database",
      [StringName.CmdMsg_Retrieve] = "Update Keynotes Panel",
      [StringName.CmdMsg_Sync] = "Sync Keynotes with external .TXT file",
      [StringName.Err_InactiveInModel] = "Quavirio Keynotes Database is not active in the current model. Please activate Quavirio Keynotes Database or edit keynote text file manually",
      [StringName.Err_InactiveInModel_2] = "Quavirio Keynotes Database is not yet active in the current model. Please Activate by clicking the 'Initialize' button within the Quavirio Tools ribbon prior to loading keynotes.",
      [StringName.Err_InsufficientWrite] = "Quavirio Keynotes automatic update cannot continue. Insufficient write priviliges at instlled location.",
      [StringName.Err_NotSaved] = "Please save file before initializing Quavirio Keynotes",
      [StringName.Err_SaveFirst] = "",
      [StringName.Ribbon_ExportTooltip] = "Export Quavirio Keynotes database  from model to standard, properly formatted Revit Keynotes .txt file. Allows selection of keynote file location.",
      [StringName.Ribbon_ExportText] = "Export .txt",
      [StringName.Ribbon_ImportTooltip] = "Select and import Revit keynotes file into Quavirio Keynotes database for this model. Selected keynote file will be imported over top of current notes. Any matched keys will be updated to reflect imported note data.",
      [StringName.Ribbon_ImportText] = "Import Notes",
      [StringName.Ribbon_InitTooltip] = "Initialize Quavirio Keynotes Database in the current model",
      [StringName.RibbonCaption] = "Quavirio Keynotes",
      [StringName.Settings_headerBlock] = "Quavirio Keynotes",
      [StringName.Settings_WindowTitle] = "Quavirio Keynotes Settings",
      [StringName.VendorID] = "QuavirioVDCM",
      [StringName.SchemaName_Edit] = "QuavirioNote_edit_v0",
      [StringName.SchemaName_Note] = "QuavirioNote_keynote_v0",
      [StringName.SchemaName_Database] = "QuavirioNote_main_v0"
    };
    /// <summary>
    /// Uses TryGetValue, so an unknown key never throws. For example,
    /// getString(StringName.RibbonCaption) returns "StiKeyNotes", while a key with no entry returns
    /// null.
    /// </summary>
    internal static string getString(StringName stringName)
    {
      // Left unassigned here because TryGetValue always writes the out value, setting it to null
      // when the key is absent.
      string returnString;
      standard.TryGetValue(stringName, out returnString);
      return (returnString);
    }
  }
}
