/*
 * Runs the pane's queued keynote actions inside Revit's API context, reading the command type and
 * note data from App.currentAction. Execute refuses to work when the add-in is inactive, when
 * there is no active document, or when the document is unsaved. It then names a transaction after
 * the command and dispatches to steps that store, export, import or retrieve the keynote data and
 * refresh the Revit keynote table. Most cases end by rebuilding the pane through runRefresh. After
 * each handled command, ownership is relinquished for cloud or workshared files, and the window
 * label is updated.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Interop;
using System.ServiceModel;
using System.IO.Pipes;
using System.Xml.Serialization;
using DockPane2;

namespace DockPane2
{
   /// <summary>
   /// Each request sets App.currentAction before raising the event; this handler reads it when
   /// Revit calls Execute.
   /// </summary>
   [Transaction(TransactionMode.Manual)]
   class ExternalEventSKN : IExternalEventHandler
   {
      ///<summary>
      /// ExternallEvent handler
      /// based upon this docude: https://thebuildingcoder.typepad.com/blog/2012/10/modeless-edit-control-running-in-an-external-event.html
      /// and its counterpart:   https://thebuildingcoder.typepad.com/blog/2012/05/api-history-pre-explosion-and-my-first-external-event.html#2
      ///</summary> 
      #region "ExternalEvent / Handler setups"
      public void Execute(UIApplication app)
      {
         Document tDoc;
         string transMessage;

         #region "global window context checks"
         // Events raised while the add-in is inactive are dropped, not queued.
         if (!(App.isActive))
         {
            App.DebugPrint("**** BLOCKED EXTERNAL EVENT (" +  App.currentAction.cmdType.ToString()  + ")");
            return;
         }
         App.DebugPrint("\n#### External event called: " + App.currentAction.cmdType.ToString());
         if (app.ActiveUIDocument == null)
         {
            App.DebugPrint("     Cannot execute external command on zero doc state.");
            return;
         }

         tDoc = app.ActiveUIDocument.Document;
         // An empty path means the document was never saved.
         if (tDoc.PathName.Length == 0)
         {
            App.DebugPrint("     Cannot execute external command on un-saved document.");
            return;
         }
         if (App.isActive)
         {
            CmdPaneVisibility.Show();
         }
         #endregion

         // The message becomes the transaction name. Edit, Edit_cancel and History get a name but
         // have no case below, so they do nothing in the switch.
         transMessage = GetTransMessage(App.currentAction.cmdType);

         // Besides PlaceNote without note data, any command type not listed in GetTransMessage
         // also stops here.
         if (transMessage == null) { return; } // catch-all for Place note commands

         // Refresh, PlaceNote and Wait never start this transaction, so it is disposed unstarted.
         using (Transaction tNote = new Transaction(tDoc, transMessage))
         {
            DateTime start = DateTime.Now;
            switch (App.currentAction.cmdType)
            {
               case CommandType.Register:
                  // Registration initialises the local store with the note's active flag, then
                  // imports, exports and stores the data. It refreshes the keynote table before
                  // committing, and only then rebuilds the pane and forces it to show.
                  tNote.Start();
                  CmdInitialize.InitializeLocalDB(tDoc, App.currentAction.cmdData._active);
                  CmdDBImport.go(tDoc);
                  CmdDBExport.go(tDoc);
                  CmdDBStore.go(tDoc, true);
                  Util.RefreshRevitKeynoteTable(tDoc);
                  tNote.Commit();
                  runRefresh();
                  CmdPaneVisibility.Show(true);
                  break;
               case CommandType.Retrieve:
                  tNote.Start();
                  CmdDBRetrive.go(tDoc);
                  CmdDBImport.go(tDoc);
                  CmdDBExport.go(tDoc);
                  Util.RefreshRevitKeynoteTable(tDoc);
                  tNote.Commit();
                  runRefresh();
                  CmdPaneVisibility.Show(true);
                  break;
               case CommandType.Refresh:
                  runRefresh();
                  break;
               case CommandType.Export:
                  tNote.Start();
                  // Storing comes before exporting, so the written file reflects the stored data.
                  CmdDBStore.go(tDoc, false);
                  CmdDBExport.go(tDoc);
                  tNote.Commit();
                  break;
               case CommandType.Import:
                  tNote.Start();
                  CmdDBImport.go(tDoc);
                  CmdDBStore.go(tDoc, false);
                  // Import rebuilds the pane before the commit, unlike Register and Retrieve.
                  runRefresh();
                  tNote.Commit();
                  break;
               case CommandType.Sync:
                  tNote.Start();
                  // A null note or any tag other than "out" takes the retrieve-first path.
                  if ((App.currentAction.cmdData != null) && (App.currentAction.cmdData.tag == "out"))
                  {
                     // Outgoing sync writes the file first, stores, and then reads it back in.
                     CmdDBExport.go(tDoc);
                     CmdDBStore.go(tDoc, false);
                     CmdDBImport.go(tDoc);
                     Util.RefreshRevitKeynoteTable(tDoc);
                     tNote.Commit();
                     runRefresh();
                  }
                  else
                  {
                     // Incoming sync retrieves first, then imports, exports and stores.
                     CmdDBRetrive.go(tDoc);
                     CmdDBImport.go(tDoc);
                     CmdDBExport.go(tDoc);
                     CmdDBStore.go(tDoc, false);
                     Util.RefreshRevitKeynoteTable(tDoc);
                     tNote.Commit();
                     runRefresh();
                  }
                  break;
               case CommandType.New:
                  tNote.Start();
                  // The first history entry is the newest and is stamped with the Revit user name.
                  App.currentAction.cmdData._editHistory[0]._user = app.Application.Username;
                  App.sndb.notes.Add(App.currentAction.cmdData);
                  // The note list is replaced by a copy sorted by tag, so the new note takes its
                  // place in tag order.
                  App.sndb.notes = App.sndb.notes.OrderBy(noteData => noteData.tag).ToList();
                  CmdDBStore.go(tDoc, false);
                  CmdDBExport.go(tDoc);
                  Util.RefreshRevitKeynoteTable(tDoc);
                  App.noteWindow.RebuildTree();
                  tNote.Commit();
                  runRefresh();
                  break;
               case CommandType.Delete:
                  tNote.Start();
                  // Restricted users only round-trip the file; others store the change, write the
                  // file, reload the table from it and retrieve the result.
                  if (App.isRestricted)
                  {
                     CmdDBExport.go(tDoc);
                     CmdDBImport.go(tDoc);
                  }
                  else
                  {
                     CmdDBStore.go(tDoc, false);
                     CmdDBExport.go(tDoc);
                     Util.RefreshRevitKeynoteTable(tDoc);
                     CmdDBRetrive.go(tDoc);
                  }
                  runRefresh();
                  tNote.Commit();
                  break;
               case CommandType.Recover:
                  tNote.Start();
                  // First throws when no stored note has the same _id. The replacement is appended
                  // and, unlike New and Edit_save, the list is not re-sorted.
                  App.sndb.notes.Remove(App.sndb.notes.First(noteData => noteData._id == App.currentAction.cmdData._id));
                  App.sndb.notes.Add(App.currentAction.cmdData);
                  CmdDBStore.go(tDoc, false);
                  CmdDBExport.go(tDoc);
                  Util.RefreshRevitKeynoteTable(tDoc);
                  runRefresh();
                  tNote.Commit();
                  break;
               case CommandType.Edit_save:
                  tNote.Start();
                  // Stamps the newest history entry with the current user before the edited note
                  // replaces the stored one.
                  App.currentAction.cmdData._editHistory[0]._user = app.Application.Username;
                  App.sndb.notes.Remove(App.sndb.notes.First(noteData => noteData._id == App.currentAction.cmdData._id));
                  App.sndb.notes.Add(App.currentAction.cmdData);
                  App.sndb.notes = App.sndb.notes.OrderBy(noteData => noteData.tag).ToList();
                  CmdDBStore.go(tDoc, false);
                  CmdDBExport.go(tDoc);
                  Util.RefreshRevitKeynoteTable(tDoc);
                  runRefresh();
                  // Needs at least two history entries. Index 1 holds the previous tag and index 0
                  // the new one. For example, "A10" edited to "A11" passes "A10" then "A11" to
                  // RvtNotes.UpdateReferences.
                  if (App.currentAction.cmdData._editHistory.Count() > 1)
                  {
                     if (App.currentAction.cmdData._editHistory[0]._tag != App.currentAction.cmdData._editHistory[1]._tag)
                     {
                        RvtNotes.UpdateReferences(tDoc,
                                                App.currentAction.cmdData._editHistory[1]._tag,
                                                App.currentAction.cmdData._editHistory[0]._tag);
                     }
                  }
                  tNote.Commit();
                  break;
               case CommandType.Edit_revert:
                  tNote.Start();
                  // Revert only rebuilds the pane from the stored data, discarding unsaved edits
                  // shown there.
                  runRefresh();
                  tNote.Commit();
                  break;
               case CommandType.PlaceNote:
                  // Placing a note does not use this transaction.
                  CmdPlaceNote.go(app);
                  break;
               case CommandType.SetNewNote:
                  // Stops listening for document changes, so only the element added by the
                  // placement is considered.
                  App._uictrlapp.ControlledApplication.DocumentChanged -= App.OnDocumentChanged;

                  // The tag is set only when exactly one element was added. With zero or two or
                  // more, nothing is tagged, and the list is still cleared.
                  if (App._added_element_ids.Count() == 1)
                  {
                     tNote.Start();
                     RvtNotes.SetKeynote(tDoc, App._added_element_ids.ElementAt(0), App.currentAction.cmdData.tag);
                     tNote.Commit();
                  }

                  // Returning to Wait makes a repeated raise of this event do nothing.
                  App.currentAction.cmdType = CommandType.Wait;
                  App._added_element_ids = new List<ElementId>();
                  break;
               case CommandType.Locate:
                  // The report is only opened for users who are not restricted. It shows itself, or
                  // only its message when the keynote has no placed instance.
                  if (!App.isRestricted)
                  {
                     tNote.Start();
                     new InstanceReport(tDoc);
                     tNote.Commit();
                  }
                  break;
               case CommandType.Wait: break;
            }
            // Elapsed time in milliseconds for the dispatched command.
            App.DebugPrint("##   External event time: " + (DateTime.Now - start).TotalMilliseconds.ToString());
            #region Sinc updates @ end of ExternalEventHandler 
            // This runs after every command that reaches the switch, including Wait. Standard
            // worksets are released to central so other users can edit them.
            if (Util.ReportCentralFileType(tDoc) == Util.RevitFileTypes.Cloud
            || Util.ReportCentralFileType(tDoc) == Util.RevitFileTypes.WorkshareFile)
            {
               RelinquishOptions relSync = new RelinquishOptions(true);
               relSync.StandardWorksets = true;
               WorksharingUtils.RelinquishOwnership(tDoc, relSync, new TransactWithCentralOptions());
            }
            #endregion
            Util.UpdateWindowLabel();
         }
      }
      /// <summary>
      /// Returns null for PlaceNote without note data and for unlisted types, which makes Execute
      /// stop. Cases that read cmdData.tag need cmdData to be set.
      /// </summary>
      private string GetTransMessage(CommandType cmdType)
      {
         string returnString = "";
         switch (cmdType)
         {
            case CommandType.Wait:
               returnString = "null - wait command";
               break;
            case CommandType.Register:
               returnString = "Initialize Note Panel";
               break;
            case CommandType.Refresh:
               returnString = BuildOptionStrings.getString(BuildOptionStrings.StringName.CmdMsg_Refresh);
               break;
            case CommandType.Export:
               returnString = BuildOptionStrings.getString(BuildOptionStrings.StringName.Ribbon_ExportText);
               break;
            case CommandType.Import:
               returnString = BuildOptionStrings.getString(BuildOptionStrings.StringName.CmdMsg_Import);
               break;
            case CommandType.Sync:
               returnString = BuildOptionStrings.getString(BuildOptionStrings.StringName.CmdMsg_Sync);
               break;
            case CommandType.New:
               returnString = "Create new keynote";
               break;
            case CommandType.Edit:
               returnString = "Edit keynote '" + App.currentAction.cmdData.tag + "'";
               break;
            case CommandType.Delete:
               returnString = "Deactivate keynote '" + App.currentAction.cmdData.tag + "'";
               break;
            case CommandType.Recover:
               returnString = "Recover deactivated keynote '" + App.currentAction.cmdData.tag + "'";
               break;
            case CommandType.History:
               returnString = BuildOptionStrings.getString(BuildOptionStrings.StringName.CmdMsg_HistoryIntro) + App.currentAction.cmdData.tag + "' edit history";
               break;
            case CommandType.Edit_save:
               returnString = "Edit keynote '" + App.currentAction.cmdData.tag + "'";
               break;
            case CommandType.Edit_cancel:
               returnString = "Cancel edit";
               break;
            case CommandType.Edit_revert:
               returnString = "Revert selected keynote '" + App.currentAction.cmdData.tag + "' to last save";
               break;
            case CommandType.PlaceNote:
               if (App.currentAction.cmdData == null)
               {
                  returnString = null;
               }
               else
               {
                  returnString = "Place keynote '" + App.currentAction.cmdData.tag + "'";
               }
               break;
            case CommandType.SetNewNote:
               returnString = "Set keynote tag : '" + App.currentAction.cmdData.tag + "'";
               break;
            case CommandType.Locate:
               returnString = "Generate keynote instance report :'" + App.currentAction.cmdData.tag + "'";
               break;
            case CommandType.Retrieve:
               returnString = BuildOptionStrings.getString(BuildOptionStrings.StringName.CmdMsg_Retrieve);
               break;
            default:
               returnString = null;
               break;
         }
         return returnString;
      }
      /// <summary>
      /// The handler's name is built from the pane title.
      /// </summary>
      public string GetName()
      {
         return String.Format("{0} ExternalEvent", BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle));
      }
      /// <summary>
      /// Rebuilds the note tree and edit pane from the stored notes, then restores the note that
      /// was open before.
      /// </summary>
      private void runRefresh()
      {
         System.Windows.Controls.TreeViewItem selectedRevert;

         // save the current note
         selectedRevert = selectItem(App.noteWindow.NoteTree.Items.OfType<TreeViewItem>(), App.noteWindow.label_UID.Text);

         // reset change tracker to zero
         App.noteWindow.changeTracker.Clear();

         // reset edit pane
         App.noteWindow.ClearNotePane();
         App.noteWindow.RebuildTree();
         // The Add button is re-enabled only when the window reports no pending changes.
         if (!(App.noteWindow.HasChanged())) { App.noteWindow.AddButton.IsEnabled = true; }
         Util.UpdateWindowLabel();

         // return selected note
         if (selectedRevert != null)
         {
            noteData activeLine;

            selectedRevert.IsSelected = true;
            // The selected item's Uid is matched against note _id values. A note that no longer
            // exists leaves the pane cleared.
            activeLine = App.sndb.notes.FirstOrDefault(noteData => noteData._id == selectedRevert.Uid);
            if (activeLine != null)
            {
               // An active note shows Delete with history enabled and reopens in the edit pane.
               if (activeLine._active)
               {
                  App.noteWindow.DeleteButton.Visibility = System.Windows.Visibility.Visible;
                  App.noteWindow.RestoreButton.Visibility = System.Windows.Visibility.Hidden;
                  App.noteWindow.DeleteButton.IsEnabled = true;
                  App.noteWindow.RestoreButton.IsEnabled = true;
                  App.noteWindow.EditHistoryButton.IsEnabled = true;
                  App.noteWindow.setEditPane(activeLine);
                  App.noteWindow.EditPane_expand();
               }
               else
               {
                  // A deactivated note shows Restore and disables history. It is reopened only
                  // when the header text contains "ALL".
                  App.noteWindow.DeleteButton.Visibility = System.Windows.Visibility.Hidden;
                  App.noteWindow.RestoreButton.Visibility = System.Windows.Visibility.Visible;
                  App.noteWindow.DeleteButton.IsEnabled = true;
                  App.noteWindow.RestoreButton.IsEnabled = true;
                  App.noteWindow.EditHistoryButton.IsEnabled = false;
                  if (App.noteWindow.Header.Text.Contains("ALL"))
                  {
                     App.noteWindow.setEditPane(activeLine);
                     App.noteWindow.EditPane_expand();
                  }
               }
            }
         }
      }
      /// <summary>
      /// Depth-first search that returns the first item, parent before children, whose Uid matches
      /// targetUID, or null if none does. Only TreeViewItem children are searched.
      /// </summary>
      private System.Windows.Controls.TreeViewItem selectItem(IEnumerable<System.Windows.Controls.TreeViewItem> itemList, string targetUID)
      {
         System.Windows.Controls.TreeViewItem returnItem = null;
         foreach (System.Windows.Controls.TreeViewItem item in itemList)
         {
            if (item.Uid == targetUID)
            {

               return item;
            }
            if (item.Items.Count > 0)
            {
               returnItem = selectItem(item.Items.OfType<System.Windows.Controls.TreeViewItem>(), targetUID);
               if (returnItem != null) { return returnItem; }
            }
         }
         return returnItem;
      }
      #endregion
   }
}
