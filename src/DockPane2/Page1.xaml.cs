/*
 * Runs a dockable keynote pane inside Revit: it builds a tree of notes and a list of parent
 * options from App.sndb.notes, and offers an edit pane for a note's tag, contents and parent.
 * Edits are tracked field by field in changeTracker, and HasChanged turns that list into button
 * states and blocks selection and placement while edits are unsaved. The button and keyboard
 * handlers validate the input, fill App.currentAction with a note (cmdData) and a CommandType
 * (cmdType), and call App.Event.Raise() to hand the work off. Other code calls RebuildTree or
 * RebuildItem to redraw the tree. RebuildTree must have filled note_parent before setEditPane
 * runs, because setEditPane looks up the note's parent among those options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace DockPane2
{
    [Transaction(TransactionMode.Manual)]
    public partial class Page1 : Page, IDockablePaneProvider
    {
        /// <summary>
        /// Names of the edit-pane fields that differ from the loaded note: "note", "tag" or
        /// "parent_id", each held at most once. A non-empty list means there are unsaved edits;
        /// HasChanged reads it, and the keyboard shortcuts check for single entries.
        /// </summary>
        internal List<string> changeTracker = new List<string>();
        /// <summary>
        /// Flipped by FilterButton_Click; when false, RebuildTree drops inactive notes from both
        /// the tree and the parent options.
        /// </summary>
        internal bool includeDeleted = false;

        /// <summary>
        /// Path of "tag &gt; " segments from the root down to the note that RecursiveItemGeneration
        /// is building, pushed on entry and popped on exit. For root "A" with child "B", B's parent
        /// option reads "A &gt; B &gt; ".
        /// </summary>
        List<string> ParentOptionNames = new List<string>();
        /// <summary>
        /// Ids of expanded tree items, kept by the expand and collapse handlers so that regenerated
        /// items can reopen.
        /// </summary>
        List<string> ExpandedUIDs = new List<string>();

        public Page1()
        {
            InitializeComponent();
        }
  
        /// <summary>
        /// Init the NotePanel
        /// </summary>
        /// <param name="data">Information provided for dockable pane, also allows to return configured content</param>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            // select and send to dokpane
            data.FrameworkElement = this;

            //changes
            AddButtonImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly,
                RibbonBuilder.IconResourcePath("main_add"));
            DeleteButtonImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly,
                RibbonBuilder.IconResourcePath("main_delete"));
            FilterButtonImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly,
                RibbonBuilder.IconResourcePath("main_filter"));
            EditHistoryButtonImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly,
                RibbonBuilder.IconResourcePath("main_history"));
            RestoreButtonImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly,
                RibbonBuilder.IconResourcePath("main_restore"));
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void NoteContents_SpecialKeyHandler(object sender, KeyEventArgs e)
        {
            // Keyboard.Modifiers must equal Control exactly, so Ctrl+Shift+Enter does not match.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Return && changeTracker.Contains("note"))
            {
                SaveButton_Click(null, null);
            }

            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.R && changeTracker.Contains("note"))
            {
                RevertButton_Click(null, null);
            }

            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H && App.isRestricted == false)
            {
                App.DebugPrint("keyboard shortcut called - view history");
                // label_UID holds the id of the note shown in the pane; for "NEW NOTE" no id
                // matches, cmdData becomes null, and EditHistoryButton_Click shows its error
                // message.
                App.currentAction.cmdData = App.sndb.notes.FirstOrDefault(noteData => noteData._id == label_UID.Text);
                App.currentAction.cmdType = CommandType.History;
                EditHistoryButton_Click(null, null);
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.I && App.isRestricted == false)
            {
                App.DebugPrint("keyboard shortcut called - find instances");
                TrackerButton_Click(null, null);
            }
        }

        /// <summary>
        /// Same shortcuts as the contents box, but save and revert depend on the "tag" entry. If
        /// only the contents changed, Ctrl+Enter in the tag box does nothing.
        /// </summary>
        private void NoteTag_SpecialKeyHandler(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Return && changeTracker.Contains("tag"))
            {
                SaveButton_Click(null, null);
            }

            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.R && changeTracker.Contains("tag"))
            {
                RevertButton_Click(null, null);
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H && App.isRestricted == false)
            {
                App.DebugPrint("keyboard shortcut called - view history");
                App.currentAction.cmdData = App.sndb.notes.FirstOrDefault(noteData => noteData._id == label_UID.Text);
                App.currentAction.cmdType = CommandType.History;
                EditHistoryButton_Click(null, null);
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.I && App.isRestricted == false)
            {
                App.DebugPrint("keyboard shortcut called - find instances");
                TrackerButton_Click(null, null);
            }
        }

        #region "Button Events"

        /// <summary>
        /// Finds all instances of the selected note and presents a list.
        /// </summary>
        private void TrackerButton_Click(object sender, RoutedEventArgs e)
        {
            // Locate needs a note already in cmdData; without one the click only writes a debug
            // line and shows the user nothing.
            if (App.currentAction.cmdData == null)
            {
                App.DebugPrint("No note selected");
                return;
            }
            // cmdType is set before Raise because the raised event acts on whatever
            // App.currentAction holds at that moment.
            App.currentAction.cmdType = CommandType.Locate;
            App.Event.Raise();
        }

        /// <summary>
        /// If user selects to view note history, bring it up in a dockpanel on the right edge.
        /// </summary>
        private void EditHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            // Both currentAction and its note must be set, for example by setEditPane or the
            // Ctrl+H shortcut.
            if (App.currentAction != null && App.currentAction.cmdData != null)
            {
                CmdDBHistory.go();
                return;
            }
            Util.ErrorMsg("Please select a keynote to view the revision history for that note.");
        }

        /// <summary>
        /// Used for external calls (not the button itself)
        /// </summary>
        public void FilterButton_Click()
        {
            // The sender and args are throwaway values; the private overload never reads them.
            FilterButton_Click(new object(), new RoutedEventArgs());
        }
   
        /// <summary>
        /// Toggles between showing all keynotes and active keynotes only.
        /// </summary>
        private void FilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Each call flips the filter, so two calls restore the previous view; the header text
            // follows the new state.
            includeDeleted = !includeDeleted;
            if (includeDeleted)
            {
                Header.Text = "Keynotes (ALL)";
            }
            else
            {
                Header.Text = "Keynotes (Active Only)";
            }

            // cmdData is replaced by a newly built noteData, so the note that was selected is no
            // longer held in currentAction after the refresh is raised.
            App.currentAction.cmdData = new noteData("xx", "ALL", "0", "SYSTEM");
            App.currentAction.cmdType = CommandType.Refresh;
            App.Event.Raise();
        }

        /// <summary>
        /// logs a deleted note (allows for later recovery if necessary).
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedItem is null when nothing in the tree is selected, and the click is then
            // ignored.
            var item = (TreeViewItem)NoteTree.SelectedItem;
            if (item == null)
            {
                return;
            }

            App.currentAction.cmdData = App.sndb.notes.FirstOrDefault(noteData => noteData._id == item.Uid);
            // GetChildren returns direct children only, so only their active flags are checked.
            // For example, a category whose only child is inactive gives c = 0 and may be deleted.
            int c = GetChildren(App.currentAction.cmdData, App.sndb.notes).Where(noteData => noteData._active == true).Count();
            if (c > 0)
            {
                Util.ErrorMsg("Keynote has active child notes. Delete or reassign all child notes before deactivation.");
                return;
            }

            // Instances are counted by tag in the active Revit document. The note is disabled and
            // the Delete action raised only when the count is zero.
            int instances = RvtNotes.CountInstances(App._uiapp.ActiveUIDocument.Document, App.currentAction.cmdData.tag);
            if (instances == 0)
            {
                App.currentAction.cmdData.Disable();
                App.currentAction.cmdType = CommandType.Delete;
                App.Event.Raise();
            }
            else
            {
                Util.ErrorMsg("Cannot Delete Keynote in use. \n" + instances.ToString() + " instance of keynote '" + App.currentAction.cmdData.tag +
                              "' is currently in use.\n\nRun Instance report for this note to locate all instances.\n");
            }
        }


        /// <summary>
        /// Logs a change to restore a deleted note to active notes list.
        /// </summary>
        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            // Restore mirrors delete: the selected tree item's Uid picks the note from
            // App.sndb.notes.
            var item = (TreeViewItem)NoteTree.SelectedItem;
            if (item == null)
            {
                return;
            }

            App.currentAction.cmdData = App.sndb.notes.FirstOrDefault(noteData => noteData._id == item.Uid);
            // A parent of "0" means the note sits at the root, so there is no parent to check.
            if (App.currentAction.cmdData.parent != "0")
            {
                var p = App.sndb.notes.FirstOrDefault(noteData => noteData._id == App.currentAction.cmdData.parent);
                // Only a parent that is found and inactive blocks the restore; if the parent id
                // matches no note, the restore goes ahead.
                if (p != null && p._active == false)
                {
                    Util.ErrorMsg("Keynote's parent category is not active. Reassign note or activate current parent category");
                    return;
                }
            }
            // The note is changed locally with Restore() before the Recover action is raised.
            App.currentAction.cmdData.Restore();
            App.currentAction.cmdType = CommandType.Recover;
            App.Event.Raise();
        }


        /// <summary>
        /// Prepares Note Pane to add a new note (or sub-note, depending on parent options)
        ///       
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {         
            // With cmdData null, the tag and contents change handlers record nothing.
            // note_parent_SelectionChanged records "parent_id" for any selection change, which is
            // what enables Save for a new note.
            App.currentAction.cmdData = null;       
            ClearNotePane();
            // HasChanged on an empty tracker resets the label weights, disables Save and Revert,
            // and enables Add.
            changeTracker.Clear();
            this.HasChanged();
            
            note_tag.IsEnabled = true;
            note_contents.IsEnabled = true;
            note_parent.IsEnabled = true;
            
            label_UID.Text = "NEW NOTE";
            // This placeholder is real text and is saved as-is unless edited.
            // noteContents_TextChanged turns its two line breaks into spaces. An empty contents
            // box makes the note a category in RecursiveItemGeneration.
            note_contents.Text = "Enter note contents here. Select note category or parent above to nest note.\n\nFor a new category, leave this text box completely empty.";
            note_lastEdit_DateTime.Text = "creating new note - unsaved";

            // Preselects a parent from the tree selection. If the selected note is itself a parent
            // option (it has children or empty contents), it becomes the parent; otherwise its own
            // parent is used, so the new note becomes a sibling. For example, selecting leaf "B"
            // under category "A" preselects "A".
            var item = (TreeViewItem)NoteTree.SelectedItem;
            if (item != null)
            {
                noteData selectedNote = App.sndb.notes.FirstOrDefault(noteData => noteData._id == item.Uid);
                if (selectedNote != null)
                {
                    var cm = note_parent.Items.OfType<ComboBoxItem>();
                    // FirstOrDefault returns null when no option matches, and Contains(null) is
                    // then false, so the else branch runs.
                    if (cm.Contains(cm.FirstOrDefault(ComboBoxItem => ComboBoxItem.Uid == selectedNote._id)))
                    {
                        note_parent.Text = selectedNote._id;
                        note_parent.SelectedItem = cm.FirstOrDefault(ComboBoxItem => ComboBoxItem.Uid == selectedNote._id);
                    }
                    else
                    {
                        note_parent.Text = selectedNote.parent;
                        note_parent.SelectedItem = cm.FirstOrDefault(ComboBoxItem => ComboBoxItem.Uid == selectedNote.parent);
                    }
                }
            }
            EditPane_expand();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Places the selected note from the dockable panel's keynote tree
        /// </summary>
       private void treeView_DoubleClick(object sender, RoutedEventArgs e)
        {

            // HasChanged also updates the buttons. Placement uses label_UID, which is the note
            // last loaded by setEditPane.
            if (this.HasChanged() == false)
            {
                App.currentAction.cmdData = App.sndb.notes.FirstOrDefault(noteData => noteData._id == label_UID.Text);
                App.currentAction.cmdType = CommandType.PlaceNote;
                App.Event.Raise();
            }
            else
            {
                string infotext = "Keynotes cannot be placed while unsaved changes are present in the edit pane. Please either save or discard changes shown.";
                Util.InfoMsg2("Save or Discard/Revert edits", infotext, true);
                EditPane_expand();
            }
            
        }

        /// <summary>
        /// Checks run in this order: not its own parent, no parent loop, tag not blank, tag unique,
        /// parent active. Only after all of them is a New or Edit_save action raised.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {

            ComboBoxItem p = (ComboBoxItem)note_parent.SelectedItem;
            if( p.Uid == label_UID.Text )
            {
                Util.ErrorMsg("Parent cannot be equal to the entry. Select another parent/category from the dropdown to save.\n\nChanges not saved at this time.");
                return;
            }
            string parent = p.Uid;
            bool parentLoopError = false;
            // Walks up from the chosen parent to the root. Example: note N has child C and C is
            // chosen; C is not N, so the walk moves to C.parent = N, which matches label_UID and
            // flags the loop. Every id on the chain must exist in sndb.notes, and the chain must
            // end at "0".
            while (parent != "0")
            {
                var getParent = App.sndb.notes.FirstOrDefault(noteData => noteData._id == parent);
                parent = getParent._id;
                if (parent == label_UID.Text)
                {
                    parentLoopError = true;
                }
                parent = getParent.parent;
            }
            if (parentLoopError == true)
            {
                Util.ErrorMsg("Parent cannot be equal to a child of this note. Select another parent/category from the dropdown to save.\n\nChanges not saved at this time.");
                return;
            }

            // Only the empty string is rejected; a tag made of spaces passes this check.
            if (note_tag.Text == "")
            {
                Util.ErrorMsg("Note tag cannot be blank. Please enter tag value and try again.");
                return;
            }
            // Uniqueness is checked against every stored note, active or not, using a
            // case-sensitive comparison. The note being saved is excluded, so it may keep its own
            // tag.
            if (App.sndb.notes.Where(noteData => noteData.tag == note_tag.Text && noteData._id != label_UID.Text).Count() > 0)
            {
                Util.ErrorMsg("Note tags must be unique. A note with the tag '" + note_tag.Text + "'is already stored in the current keynote database.");
                return;
            }
            //selected and parent op 
            App.currentAction.cmdData = App.sndb.notes.FirstOrDefault(noteData => noteData._id == label_UID.Text);

            // This is the same option as p, fetched again by index.
            var selected = (ComboBoxItem)note_parent.Items[note_parent.SelectedIndex];

            // Only an existing, active note moving under a non-root parent is checked here; new
            // notes (cmdData null) skip this block.
            if (App.currentAction.cmdData != null && App.currentAction.cmdData._active == true && selected.Uid != "0")
            {
                var pc = App.sndb.notes.FirstOrDefault(noteData => noteData._id == selected.Uid);
                App.DebugPrint("parent uid = " + selected.Uid);
                if (pc == null)
                {
                    Util.ErrorMsg("Selected Parent Category not found in active keynote set");
                    // On failure a Refresh is raised, with cmdData still pointing at the note
                    // being edited.
                    App.currentAction.cmdType = CommandType.Refresh;
                    App.Event.Raise();
                    return;
                }
                if (pc._active == false)
                {
                    Util.ErrorMsg("Cannot assign a currently active note to a deactivated parent category");
                    App.currentAction.cmdType = CommandType.Refresh;
                    App.Event.Raise();
                    return;
                }
            }

            // label_UID found no stored note (as for "NEW NOTE"), so a new noteData is created.
            // Otherwise the new values are appended to the existing note as an edit.
            if (App.currentAction.cmdData == null)
            {
                App.currentAction.cmdType = CommandType.New;
                App.currentAction.cmdData =
                    new noteData(note_tag.Text, note_contents.Text, selected.Uid, "EDIT INFO");
            }
            else
            {
                App.currentAction.cmdType = CommandType.Edit_save;
                App.currentAction.cmdData.AddEdit(new editData(note_tag.Text,
                    note_contents.Text, selected.Uid, "EDIT INFO"));
            }
            App.Event.Raise();
        }


        private void RevertButton_Click(object sender, RoutedEventArgs e)
        {
            RevertSelection(); 
        }
        #endregion

        private void NoteTree_AfterExpand(object sender, RoutedEventArgs e)
        {
        }

        private void NoteTree_AfterCollapse(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Clears the edit pane once the note tree is loaded
        /// </summary>
        private void TreeView_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts with an empty, collapsed edit pane until a note is selected.
            ClearNotePane();
        }

        /// <summary>
        /// Event Handler for changing selection.
        /// </summary>
        internal void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            this.FindSelection(sender as TreeView);
        }

        /// <summary>
        /// Finds selected note within tree and edits base on  
        /// </summary>
        /// <param name="tree"></param>
        private void FindSelection(TreeView tree)
        {
            // While edits are unsaved, a new tree selection is ignored: the pane keeps the edited
            // note even though the tree highlight has moved.
            if (this.HasChanged() == false)
            {
                var item = (TreeViewItem)tree.SelectedItem;
                if (item != null)
                {
                    var note = App.sndb.notes.FirstOrDefault(noteData => noteData._id == item.Uid);
                    if (note != null)
                    {
                        if (note._active == true)
                        {
                            // For an active note, Delete is shown and Restore hidden, with history
                            // enabled.
                            DeleteButton.Visibility = Visibility.Visible;
                            RestoreButton.Visibility = Visibility.Collapsed;
                            DeleteButton.IsEnabled = true;
                            RestoreButton.IsEnabled = true;
                            EditHistoryButton.IsEnabled = true;
                        }
                        else
                        {
                            // For an inactive note, Restore is shown only in unrestricted mode; in
                            // restricted mode it stays as RebuildTree left it (collapsed). History
                            // is disabled.
                            if (App.isRestricted == false)
                                RestoreButton.Visibility = Visibility.Visible;
                            DeleteButton.Visibility = Visibility.Collapsed;
                            DeleteButton.IsEnabled = true;
                            RestoreButton.IsEnabled = true;
                            EditHistoryButton.IsEnabled = false;
                        }
                        setEditPane(note);
                        EditPane_expand();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds treeviewitem for changed item.
        /// </summary>
        /// <param name="note"></param>
        internal void RebuildItem(noteData note)
        {
            // tsp at this point is close to zero. The two debug lines report elapsed ticks before
            // and after the refresh.
            DateTime start = DateTime.Now;
            TimeSpan tsp = DateTime.Now - start;
            App.DebugPrint("Refresh started: " + (tsp).Ticks);

            refreshItem(this.NoteTree.Items, note);

            tsp = DateTime.Now - start;
            App.DebugPrint("Refresh completed: " + (tsp).Ticks);
        }

        /// <summary>
        /// Recursively searches tree items for the changed items, and handles rebuilding that item with new info.
        /// </summary>
        /// <param name="items"></param>
        /// <param name="note"></param>
        private void refreshItem(ItemCollection items, noteData note)
        {
            // Depth-first search for the item whose Uid is the note's id. The replacement is built
            // against the full App.sndb.notes, not the filtered list RebuildTree used, so
            // includeDeleted does not apply to its children.
            foreach (var obj in items)
            {
                // Every item in the tree is a TreeViewItem, because only RecursiveItemGeneration
                // adds items.
                var item = obj as TreeViewItem;

                if (item.Uid == note._id)
                {
                    // The old index is kept so the rebuilt item takes the same place among its
                    // siblings.
                    int index = items.IndexOf(item);

                    items.Remove(item);

                    items.Insert(index, RecursiveItemGeneration(note, App.sndb.notes));

                    // The collection has just been changed, so the foreach must stop here before
                    // it reads the next item.
                    break;
                }
                else
                {
                    // The loop goes on into other branches after a nested match; with unique ids
                    // this only costs time.
                    if (item.Items.Count > 0)
                        refreshItem(item.Items, note);
                }
            }
        }


        /// <summary>
        /// Rebuild keynote tree using the current sndb.notes object.
        /// Clears and rebuilds tree on called
        /// </summary>
        internal void RebuildTree()
        {
            // Root notes are sorted by tag here; children are sorted later by GetChildren.
            var rootNotes = App.sndb.notes.Where(noteData => noteData.parent == "0").OrderBy(noteData => noteData.tag).ToList();
            var childNotes = App.sndb.notes.Where(noteData => noteData.parent != "0").ToList();


            // remove inactive notes
            if (includeDeleted == false)
            {
                rootNotes.RemoveAll(noteData => noteData._active == false);
                childNotes.RemoveAll(noteData => noteData._active == false);
            }


            // A child whose parent was not kept (for example a parent dropped by the inactive
            // filter) gets setParent("0") and joins the roots. It is added after the sorted roots,
            // so it appears at the end, out of tag order.
            foreach (var note in childNotes)
            {
                var checkParent =
                    rootNotes.FirstOrDefault(noteData => noteData._id == note.parent);
                var checkOtherParent =
                    childNotes.FirstOrDefault(noteData => noteData._id == note.parent);

                if (checkParent == null && checkOtherParent == null)
                {
                    note.setParent("0");
                    rootNotes.Add(note);
                }
            }

            // Clearing the tree, the tracker, the pane and the parent options together keeps them
            // consistent with the regenerated items.
            if (this.NoteTree.Items.Count > 0)
                this.NoteTree.Items.Clear();

            this.changeTracker.Clear();
            this.ClearNotePane();
            this.note_parent.Items.Clear();

            // These stay disabled until FindSelection enables them for a selected note.
            this.EditHistoryButton.IsEnabled = false;
            this.DeleteButton.IsEnabled = false;
            this.RestoreButton.IsEnabled = false;

            // Restricted mode hides filter, history, restore, refresh and tracker, and collapses
            // rows 1 and 2 of EditPane.
            if (App.isRestricted == true)
            {
                this.FilterButton.Visibility = Visibility.Collapsed;
                this.EditHistoryButton.Visibility = Visibility.Collapsed;
                this.DeleteButton.Visibility = Visibility.Visible;
                this.AddButton.Visibility = Visibility.Visible;
                this.RestoreButton.Visibility = Visibility.Collapsed;
                this.RefreshButton.Visibility = Visibility.Collapsed;
                this.RevertButton.Visibility = Visibility.Visible;
                this.TrackerButton.Visibility = Visibility.Collapsed;
                EditPane.RowDefinitions[1].Height = new GridLength(0);
                EditPane.RowDefinitions[2].Height = new GridLength(0);
            }
            else
            {
                this.FilterButton.Visibility = Visibility.Visible;
                this.EditHistoryButton.Visibility = Visibility.Visible;
                this.DeleteButton.Visibility = Visibility.Visible;
                this.AddButton.Visibility = Visibility.Visible;
                this.RestoreButton.Visibility = Visibility.Collapsed;
                this.RefreshButton.Visibility = Visibility.Collapsed;
                this.RevertButton.Visibility = Visibility.Visible;
                this.TrackerButton.Visibility = Visibility.Visible;
                EditPane.RowDefinitions[1].Height = new GridLength(24);
                EditPane.RowDefinitions[2].Height = new GridLength(24);
            }

            //checked to see if this is really fast or not..
            ComboBoxItem root = new ComboBoxItem()
            {
                Background = Brushes.Gainsboro,
                Name = "parent_option_root",
                Content = "<ROOT>",
                Uid = "0",
            };
            // The root option with Uid "0" is always the first parent option; setEditPane selects
            // it for notes at the root.
            note_parent.Items.Add(root);

            // Each subtree is built only from the kept notes in childNotes. ParentOptionNames is
            // empty at every root call, because each level removes the segment it added.
            foreach (var item in rootNotes)
            {
                NoteTree.Items.Add(RecursiveItemGeneration(item, childNotes)); //(yuck)
            }
        }

        /// <summary>
        /// Consolidates the parent optiosn into an easy to build string for the UI since they are stored as a list
        /// (for treeview item level definition)
        /// </summary>
        /// <returns></returns>
        string ParentOptionJoiner()
        {
            // Concatenates the segments in order, e.g. ["A > ", "B > "] becomes "A > B > ".
            string str = "";
            foreach (string n in ParentOptionNames)
            {
                str += n;
            }
            return str;
        }

        /// <summary>
        /// Returns only direct children (parent equals this note's id), sorted by tag. An empty
        /// input gives an empty list.
        /// </summary>
        List<noteData> GetChildren(noteData parent, List<noteData> potential_children)
        {
            if (potential_children.Count()  == 0)
                return new List<noteData>(); 

            var children = potential_children.Where(noteData => noteData.parent == parent._id).ToList();

            return children.OrderBy(noteData => noteData.tag).ToList();
        }


        /// <summary>
        /// Recursively builds keynote tree with treeItems being category(parent) and child(note) nodes.
        /// </summary>
        /// <param name="note"></param>
        /// <param name="noteList"></param>
        /// <returns></returns>
        TreeViewItem RecursiveItemGeneration(noteData note, List<noteData> noteList)
        {
            // Parent options are added before recursing, so the dropdown lists categories in tree
            // order, each before its subcategories. Tree items are created after their children
            // are built.
            var children = GetChildren(note, noteList);
            List<TreeViewItem> childItems = new List<TreeViewItem>();
            // Pushed here and removed before returning, so the stack always matches the current
            // recursion path.
            ParentOptionNames.Add(note.tag + " > ");         //adding note's name to the list of nested parent category


            // A note counts as a category, and so becomes a parent option, when it has children or
            // its contents are empty. note.note must not be null here or below.
            if (children.Count > 0 || note.note == "")       // chicken bones to filter categories from direct keynote assignment.
            { 
                ComboBoxItem current = new ComboBoxItem();

                current.Background = Brushes.Gainsboro;
                // The Name suffix is the option count at insertion time, so each option gets a
                // distinct name.
                current.Name = "parent_option_" +
                               note_parent.Items.Count.ToString();
                current.Content = this.ParentOptionJoiner();
                current.Uid = note._id;

                note_parent.Items.Add(current);
            }

            //second step for recursively finding & generating child nodes.
            foreach (var child in children)
            {
                childItems.Add(RecursiveItemGeneration(child, noteList)); 
            }


            TreeViewItem item = new TreeViewItem();
            item.DataContext = "{Binding Path=PlacementTarget.DataContext, RelativeSource=Self}";
            item.Header = note.tag;
            item.Uid = note._id;
            item.AllowDrop = true;
            // These handlers keep ExpandedUIDs in step and report drops on each regenerated item.
            item.Expanded += new RoutedEventHandler(this.treeView_ItemExpanded);
            item.Collapsed += new RoutedEventHandler(this.treeView_ItemCollapsed);
            item.AllowDrop = true;
            item.Drop += new DragEventHandler(this.treeView_DragDrop);

            item.HorizontalAlignment = HorizontalAlignment.Left;
            item.VerticalAlignment = VerticalAlignment.Center;
            item.HorizontalContentAlignment = HorizontalAlignment.Left;
            item.VerticalContentAlignment = VerticalAlignment.Center;

            // Reopens items that were expanded before a rebuild.
            if (ExpandedUIDs.Contains(item.Uid) )
            {
                item.IsExpanded = true;
            }
            
            // Children go into Items, not ItemsSource, so refreshItem can replace one in place.
            foreach (var childItem in childItems)
                item.Items.Add(childItem);


            //apply category formatting for levels w/ child nodes.
            if (children.Count > 0 || note.note == "")
            {
                // Categories get the same DemiBold test as the parent-option check above.
                item.FontWeight = FontWeights.DemiBold;
            }
            else
            {
                item.FontWeight = FontWeights.Normal;
            }
            
            //tooltip for covering a util situation - shows a note tooltip on hover to remind you what a note does without reading the contents of it.
            if (note.note.Length > 0)
            {
                // The tooltip is the note text shortened by TruncateEllipses with a limit of 60;
                // notes with empty text get no tooltip here.
                item.ToolTip = note.note.TruncateEllipses(60);
            }

            //if note active, allow double click, otherwise dim the note entry.
            if (note._active == true)
            {
                // Only active notes can be placed by double-click; inactive ones get no handler.
                item.MouseDoubleClick += treeView_DoubleClick;
                
            }
            else
            {
                // Inactive notes are shown italic, dark red and prefixed with "~". A category with
                // empty text ends up with the tooltip "[DELETED] ".
                item.FontStyle = FontStyles.Italic;
                item.Header = "~" + item.Header;
                item.ToolTip = "[DELETED] " + item.ToolTip;
                item.Foreground = Brushes.DarkRed;

            }

            // Pops this note's segment so its siblings get the right path label.
            ParentOptionNames.Remove(note.tag + " > ");      //remove note from the parent-option-list


            return item;
        }

        private void treeView_ItemExpanded(object sender, RoutedEventArgs e)
        {
            // The first Expanded the item raises adds its Uid to ExpandedUIDs.
            var item = sender as TreeViewItem;
            this.ExpandedUIDs.Add(item.Uid);
            // Handled, so the event does not bubble on to the ancestor items.
            e.Handled = true;

        }

        private void treeView_ItemCollapsed(object sender, RoutedEventArgs e)
        {
            var item = sender as TreeViewItem;
           
            // Remove drops the first matching id and does nothing if the id is absent.
            this.ExpandedUIDs.Remove(item.Uid);
            e.Handled = true;
        }


        private void treeView_ItemDrag(object sender, DragEventArgs e)
        {

        }

        /// <summary>
        /// Reports the target of a drag and drop onto a tree item.
        /// </summary>
        private void treeView_DragDrop(object sender, DragEventArgs e)
        {
            // Drops only show the source of the event; nothing is moved.
            Util.InfoMsg("Drag Drop on to:" + e.Source.ToString());
        }

        #region "EditPane"

        /// <summary>
        /// Sets the edit Pane UI to the current selected note
        /// </summary>
        internal void setEditPane(noteData note)
        {
            // cmdData is set first, so the change handlers fired by filling the fields below
            // compare against this note and record no change.
            App.currentAction.cmdData = note;
            // Date and user come from _editHistory[0], so each note needs at least one history
            // entry.
            note_lastEdit_DateTime.Text = note._editHistory[0].GetDateTime();
            note_lastEdit_user.Text = note._editHistory[0]._user;

            note_parent.Text = note.parent;
            note_tag.Text = note.tag;
            note_contents.Text = note.note;

            if (note_contents.Text == "")
                note_contents.IsEnabled = false;
            else
                note_contents.IsEnabled = true;



            var cm = note_parent.Items.OfType<ComboBoxItem>();
            // First throws if no option's Uid equals note.parent. RebuildTree provides "0" and
            // every shown note that has children or empty contents.
            note_parent.SelectedItem = cm.First(ComboBoxItem => ComboBoxItem.Uid == note.parent);
            label_UID.Text = note._id;

            // Cleared after every field is set, so no handler leftovers count as edits.
            this.changeTracker.Clear();

            RevertButton.IsEnabled = false;
            SaveButton.IsEnabled = false;

            AddButton.IsEnabled = true;
            note_tag.IsEnabled = true;
            note_contents.IsEnabled = true;

            note_parent.IsEnabled = true;
            EditPane_expand();
        }

        /// <summary>
        /// Sets save and discard buttons to enabled IF there are currently changes that have been
        /// made for the currently selected item.
        /// </summary>
        internal bool HasChanged()
        {
            // The return value is derived from the tracker count, and each call also sets the
            // buttons: Add stays disabled while edits are pending. Only the no-change branch
            // resets the bold labels.
            if (changeTracker.Count > 0)
            {
                SaveButton.IsEnabled = true;
                RevertButton.IsEnabled = true;
                AddButton.IsEnabled = false;
                return true;
            }
            else
            {
                label_note_contents.FontWeight = FontWeights.Normal;
                label_note_tag.FontWeight = FontWeights.Normal;
                label_note_parent.FontWeight = FontWeights.Normal;

                RevertButton.IsEnabled = false;
                SaveButton.IsEnabled = false;
                AddButton.IsEnabled = true;
                return false;
            }
        }


        /// <summary>
        /// Clears EditPane Contents
        /// </summary>
        internal void ClearNotePane()
        {
            // Blanking the fields fires the change handlers, which compare against
            // App.currentAction.cmdData when it is set. Callers such as RevertSelection and
            // AddButton_Click clear changeTracker afterwards.
            note_lastEdit_DateTime.Text = "";
            note_lastEdit_user.Text = "";

            note_parent.Text = "";
            note_parent.IsEnabled = false;

            note_tag.Text = "";
            note_tag.IsEnabled = false;
            note_contents.Text = "";
            note_contents.IsEnabled = false;

            label_UID.Text = "";
            EditPane_collapse();
        }

        /// <summary>
        /// Equates synchronously selected parent-option change to the change tracker
        /// </summary>
        private void note_parent_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            // When no option is selected, ?. yields null, which differs from any parent id and so
            // counts as a change. With no loaded note, every selection change counts.
            if (App.currentAction.cmdData != null)
            {
                if ((note_parent.SelectedItem as ComboBoxItem)?.Uid != App.currentAction.cmdData.parent)
                {
                    label_note_parent.FontWeight = FontWeights.Bold;
                    if (!changeTracker.Contains("parent_id"))
                        changeTracker.Add("parent_id");
                }
                else
                {
                    label_note_parent.FontWeight = FontWeights.Normal;
                    changeTracker.Remove("parent_id");
                }
            }
            else
            {
                label_note_parent.FontWeight = FontWeights.Bold;
                if (!changeTracker.Contains("parent_id"))
                    changeTracker.Add("parent_id");
            }
            this.HasChanged();
        }

        /// <summary>
        /// Selects changes and flags to change tracker
        /// </summary>
        private void note_tag_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Tag edits are tracked only while a stored note is loaded; for a new note this
            // handler records nothing.
            if (App.currentAction.cmdData != null)
            {
                if (note_tag.Text != App.currentAction.cmdData.tag)
                {
                    label_note_tag.FontWeight = FontWeights.Bold;
                    if (!changeTracker.Contains("tag"))
                        changeTracker.Add("tag");
                }
                else
                {
                    label_note_tag.FontWeight = FontWeights.Normal;
                    changeTracker.Remove("tag");
                }
                this.HasChanged();
            }
        }

        /// <summary>
        /// Assigning Text raises this handler again; on the second pass there is nothing left to
        /// replace, so the comparison below runs on the cleaned text.
        /// </summary>
        private void noteContents_TextChanged(object sender, TextChangedEventArgs e)
        {
            //replaces all new line and carriage returns with a space
            //newline and carriage return characters make bad juju for keynote tables
            note_contents.Text = note_contents.Text.Replace("\n"," ").Replace("\r"," ").Replace("\f"," ").Replace("\t", " ").Replace("\v"," ").Replace("\0"," ");
            //used to replace any return keystrokes -- although not allowed directly in the UI, pasted returns bypass the textbox entry guard
            //WPF textboxes do not handle pasted text into them that contains carriage returns or new lines properly

            if (App.currentAction.cmdData != null)
            {
                // Compares against the stored text. Since stored notes are compared after
                // cleaning, restoring the original text removes the "note" entry.
                if (note_contents.Text != App.currentAction.cmdData.note)
                {
                    
                    label_note_contents.FontWeight = FontWeights.Bold;
                    if (!changeTracker.Contains("note"))
                        changeTracker.Add("note");
                }
                else
                {
                    label_note_contents.FontWeight = FontWeights.Normal;
                    changeTracker.Remove("note");
                }
                this.HasChanged();
            }
        }


        /// <summary>
        /// Changed edit pane to show currently selected note and set UI for default name.
        /// </summary>
        void RevertSelection()
        {
            // Discards edits by reloading the note selected in the tree. With nothing selected,
            // the pane stays cleared. The tracker is cleared last, after the handlers fired by
            // clearing and loading have run.
            ClearNotePane();
            var item = (TreeViewItem)NoteTree.SelectedItem;

            if (item != null)
            {
                var note = App.sndb.notes.FirstOrDefault(
                    noteData => noteData._id == item.Uid);

                if (note != null)
                {
                    this.setEditPane(note);
                }
            }
            this.changeTracker.Clear();
        }


        private void CollapseArrow_Click(object sender, RoutedEventArgs e)
        {
            // ActualHeight is the rendered height, which is 0 after EditPane_collapse set row 2 to
            // zero.
            if (grid.RowDefinitions[2].ActualHeight > 0)
                EditPane_collapse();
            else
                EditPane_expand();
        }

        /// <summary>
        /// Collapse view of the edit pane to give room to the keynote tree itself
        /// </summary>
        void EditPane_collapse()
        {
            // Rows 2 and 3 of grid are set to zero height. The arrow is disabled when no tree item
            // is selected, since there would be nothing to show.
            CollapseArrow.Content = "▲";
            CollapseArrow.ToolTip = "Show Note Editing Pane";
            Divider1.Text = "Select Note to edit...";
            grid.RowDefinitions[2].Height = new GridLength(0);
            grid.RowDefinitions[3].Height = new GridLength(0);

            if (NoteTree.SelectedItem == null)
            {
                CollapseArrow.IsEnabled = false;
            }
            else
            {
                CollapseArrow.IsEnabled = true;
            }
        }

        /// <summary>
        /// Expands view of the edit pane to give room for editing notes and passing info to link
        /// </summary>
        internal void EditPane_expand()
        {
            CollapseArrow.Content = "▼";
            CollapseArrow.ToolTip = "Hide Note Editing Pane";
            Divider1.Text = "Note Contents";
            // Row 2 takes two star shares of the remaining height; row 3 is fixed at 40.
            grid.RowDefinitions[2].Height = new GridLength(2, GridUnitType.Star);
            grid.RowDefinitions[3].Height = new GridLength(40);
            CollapseArrow.IsEnabled = true;
        }

        #endregion

        private void NoteTree_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only with at most one top-level item: clicking an item that is already selected
            // raises no SelectedItemChanged, so the selection is loaded here.
            if (NoteTree.Items.Count <= 1)
                this.FindSelection(sender as TreeView);
        }


        public void Dispose()
        {
            // The page holds nothing to release.
        }
    }
}
