/*
 * Runs a WPF settings window for the Revit add-in. The constructors fill a license tab, a
 * preferences tab and a tree of active keynotes. OK copies the controls back into the saved
 * application settings and raises the shared event with a Sync command. The static document field
 * decides whether the model-specific parts run. Cancel and Help discard edits by reloading the
 * settings. Every close passes through the Closing handler, which also reloads and requests a
 * refresh when the add-in is unlicensed, and each license button ends by repopulating the tab so
 * its buttons follow App.myLicense.
 */
using Autodesk.Revit.DB;
using DockPane2.Licensing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DockPane2
{
    /// <summary>
    /// Interaction logic for frmSettings.xaml
    /// </summary>
    public partial class frmSettings : Window
    {
        /// <summary>
        /// Static, so all instances of the window share it and each constructor overwrites it.
        /// RebuildTree, PopulateSettingsTab and btnOK_Click treat null as no model being available.
        /// </summary>
        private static Document doc = null;
        /// <summary>
        /// RestrictedMode as it stood when the window opened. btnOK_Click compares it with the new
        /// value so it acts only when the mode changes from off to on.
        /// </summary>
        private static Boolean RestrictedMode_original;
        /// <summary>
        /// Uids of tree items the user has expanded. RecursiveItemGeneration reads them to reopen
        /// those items when the tree is rebuilt; Expanded adds an entry and Collapsed removes one.
        /// </summary>
        private List<String> ExpandedUIDs = new List<String>();


        /// <summary>
        /// InitializeComponent must run before the Populate calls, because they write to the named
        /// controls. With doc set to null, RebuildTree returns at once and no model path is shown.
        /// </summary>
        internal frmSettings()
        {
            doc = null;
            InitializeComponent();
            PopulateLicenseTab();
            PopulateSettingsTab();
            RebuildTree();
            this.Closing += FrmSettings_Closing;

            // This overwrites the stored value that PopulateSettingsTab placed here with false.
            // The OK check that reads it also needs a document, and this constructor leaves the
            // document null.
            RestrictedMode_original = false;

            this.Title = BuildOptionStrings.getString(BuildOptionStrings.StringName.Settings_WindowTitle);
            headerBlock.Text = BuildOptionStrings.getString(BuildOptionStrings.StringName.Settings_headerBlock);
            headerImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly, RibbonBuilder.IconResourcePath("Logo_noStem", ""));
        }

        private void Image_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The tree is built only when the model has a non-empty PathName. Revit reports an empty
        /// path for a model that has never been saved.
        /// </summary>
        internal frmSettings(Document d)
        {
            doc = d;
            InitializeComponent();
            PopulateLicenseTab();
            PopulateSettingsTab();
            if (d.PathName.Length > 0) { RebuildTree(); }
            this.Closing += FrmSettings_Closing;
            RestrictedMode_original = Properties.Settings.Default.RestrictedMode;

            this.Title = BuildOptionStrings.getString(BuildOptionStrings.StringName.Settings_WindowTitle);
            headerBlock.Text = BuildOptionStrings.getString(BuildOptionStrings.StringName.Settings_headerBlock);
            headerImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly, RibbonBuilder.IconResourcePath("Logo_noStem", ""));
        }


        /// <summary>
        /// Copies each saved setting into its control. The model override checkbox always starts
        /// unchecked, and the X and Y placements are shown through ToString. The model note path is
        /// shown only for a saved document, read from App.sndb.settings.
        /// </summary>
        void PopulateSettingsTab()
        {

            cbxAdvancedLogging.IsChecked = Properties.Settings.Default.B_AdvancedLogging;
            cbxAutoUpdate.IsChecked = Properties.Settings.Default.B_ReceiveAutoUpdate;
            cbxCreateLegend.IsChecked = Properties.Settings.Default.B_CreateLegendAuto;
            cbxExportAfterSave.IsChecked = Properties.Settings.Default.B_ImportAfterSave;
            cbxGlobalLocationOverride.IsChecked = Properties.Settings.Default.TXT_SaveLocOverride;
            txtGlobalOverrideLocation.Text = Properties.Settings.Default.TXT_SaveLoc;
            cbxPlaceLegend.IsChecked = Properties.Settings.Default.B_PlaceLegendAuto;
            cbxPromptForInit.IsChecked = Properties.Settings.Default.B_PromptForInit;
            cbxSaveToUpper.IsChecked = Properties.Settings.Default.B_SaveToUppercase;
            cbxRestrictedMode.IsChecked = Properties.Settings.Default.RestrictedMode;
            RestrictedMode_original = Properties.Settings.Default.RestrictedMode;
            cbxModelLocationOverride.IsChecked = false;
            txtLegendName.Text = Properties.Settings.Default.B_DefaultLegendName;
            txtXLoc.Text = Properties.Settings.Default.B_Place_XLoc.ToString() ;
            txtYLoc.Text = Properties.Settings.Default.B_Place_YLoc.ToString();

            if (doc != null && (doc.PathName.Length > 0))
            {
                txtModelOverrideLocation.Text = App.sndb.settings.noteFilePath;
            }
        }



        /// <summary>
        /// Reload returns the settings object to its last saved values before the window closes, so
        /// no edit made in this window is kept.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Results.Text = "Cancel";
            Properties.Settings.Default.Reload();
            this.Close();
        }

        /// <summary>
        /// The (Boolean) casts need each checkbox to be checked or unchecked, since a null
        /// IsChecked cannot be unboxed. Control values are written to the settings object and only
        /// become persistent at the Save call further down.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Results.Text = "OK";

            Properties.Settings.Default.B_AdvancedLogging = (Boolean)cbxAdvancedLogging.IsChecked;
            Properties.Settings.Default.B_ReceiveAutoUpdate = (Boolean)cbxAutoUpdate.IsChecked;
            Properties.Settings.Default.B_CreateLegendAuto = (Boolean)cbxCreateLegend.IsChecked;
            Properties.Settings.Default.B_ImportAfterSave = (Boolean)cbxExportAfterSave.IsChecked;
            Properties.Settings.Default.TXT_SaveLocOverride = (Boolean)cbxGlobalLocationOverride.IsChecked;
            // The stored global path changes only while the override is ticked. Unticking the
            // override keeps the earlier path in the settings.
            if (cbxGlobalLocationOverride.IsChecked.Value) { Properties.Settings.Default.TXT_SaveLoc = txtGlobalOverrideLocation.Text;
                    
                    }
            Properties.Settings.Default.B_PlaceLegendAuto = (Boolean)cbxPlaceLegend.IsChecked;
            Properties.Settings.Default.B_PromptForInit = (Boolean)cbxPromptForInit.IsChecked;
            Properties.Settings.Default.B_SaveToUppercase = (Boolean)cbxSaveToUpper.IsChecked;
            Properties.Settings.Default.RestrictedMode = (Boolean)cbxRestrictedMode.IsChecked;
            Properties.Settings.Default.B_DefaultLegendName = txtLegendName.Text;
            // A placement that does not read as a number keeps the stored value.
            if (Double.TryParse(txtXLoc.Text, out double xLoc)) { Properties.Settings.Default.B_Place_XLoc = xLoc; }
            // Double.TryParse follows the current culture. For example, "12.5" stores 12.5 under a
            // culture that uses a dot as the decimal mark, while "abc" leaves the earlier Y value.
            if (Double.TryParse(txtYLoc.Text, out double yLoc)) { Properties.Settings.Default.B_Place_YLoc = yLoc; }

            // Reads the model path back into the text box for a saved document. The text box is
            // not copied into any setting here.
            if (doc != null && (doc.PathName.Length > 0))
            {
                txtModelOverrideLocation.Text = App.sndb.settings.noteFilePath;
            }
            // The settings are saved before Close. When the Closing handler reloads them for an
            // unlicensed add-in, it therefore reads back these new values.
            Properties.Settings.Default.Save();
            this.Close();

            // Runs only when restricted mode was off on opening, is on now, and a document exists.
            // If the note window is showing deleted notes, its filter handler is called once.
            if (!RestrictedMode_original && Properties.Settings.Default.RestrictedMode && doc != null)
            {
                if (App.noteWindow.includeDeleted) { App.noteWindow.FilterButton_Click(); }
            }
            // The command type is set before the event is raised, so whatever handles the event
            // reads Sync as the action to run.
            App.currentAction.cmdType = CommandType.Sync;
            App.Event.Raise();
        }

        #region Help Button
        /// <summary>
        /// Opens the help page through Process.Start with the shell's default handler. It then
        /// discards unsaved edits and closes, the same way Cancel does.
        /// </summary>
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            Results.Text = "Cancel";
            System.Diagnostics.Process.Start("http://www.product-support.example/help");
            Properties.Settings.Default.Reload();
            this.Close();
        }
        #endregion
        #region Handle Set Close
        /// <summary>
        /// Runs on every close, whether through OK, Cancel, Help or the window frame. When the
        /// add-in is unlicensed, it reloads the saved settings and raises the shared event with a
        /// Refresh command.
        /// </summary>
        private void FrmSettings_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!App.isLicensed)
            {
                Properties.Settings.Default.Reload();
                App.currentAction.cmdType = CommandType.Refresh;
                App.Event.Raise();
            }
        }

        /// <summary>
        /// Awaits the update check with fromMenu set to true and shows whatever message string it
        /// returns.
        /// </summary>
        private async void btnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            String result = await VersionControl.CheckForUpdates(fromMenu:true);
            Util.InfoMsg(result);
        }

        #endregion
        /// <summary>
        /// Fixed values: IsDebug always returns Collapsed and LicensingActive always returns
        /// Visible.
        /// </summary>
        public static Visibility IsDebug
        {
            get { return Visibility.Collapsed; }
        }
        public static Visibility LicensingActive
        {
            get { return Visibility.Visible; }
        }

        #region License Parameters

        


        /// <summary>
        /// Shows one of two states. With a license, the fields come from its attributes and the
        /// release and destroy buttons are enabled. Without one, the fields are cleared, a message
        /// is shown and retrieve and register are enabled. The version labels are updated only in
        /// the licensed state.
        /// </summary>
        void PopulateLicenseTab()
        {

            if (App.myLicense != null)
            {
                // For a floating license, the name is followed by " @ " and the EnterpriseName
                // attribute.
                if (App.myLicense.LicenseType == Rhino.Licensing.LicenseType.Floating)
                {
                    txtLicenseeName.Text = App.myLicense.Name + " @ " + App.myLicense.LicenseAttributes["EnterpriseName"]; 
                }
                else
                {
                    txtLicenseeName.Text = App.myLicense.Name;
                }
                   

                txtLicenseType.Text = App.myLicense.LicenseType.ToString();
                txtLicenseActivation.Text = App.myLicense.LicenseAttributes["LicenseCreate"];
                txtLicenseExpire.Text = App.myLicense.LicenseAttributes["LicenseExpiration"];
                txtLicenseExtend.Text = App.myLicense.LicenseAttributes["LicenseExtend"];
                txtLicenseMachineGUID.Text = App.myLicense.LicenseAttributes["MachineGUID"];
                txtLicensedVersion.Text = App.SNDB_version;
                txtErrorInfo.Content = "";

                btnReleaseLicense.IsEnabled = true;
                btnDestroyLicense.IsEnabled = true;
                btnRetrieveLicense.IsEnabled = false;
                btnRegister.IsEnabled = false;

                lblInstalledVersion.Content = App.SNDB_version;
                lblAvailableVersion.Content = App.availableVersion;

            }
            else
            {
                txtLicenseeName.Text = "";
                txtLicenseType.Text = "";
                txtLicenseActivation.Text = "";
                txtLicenseExpire.Text = "";
                txtLicenseExtend.Text = "";
                txtLicenseMachineGUID.Text = "";
                txtLicensedVersion.Text = "";
                
                txtErrorInfo.Content = "SeldeDex is not currently Licensed. Please import, renew, or obtain a new license at this time.";

                btnReleaseLicense.IsEnabled = false;
                btnDestroyLicense.IsEnabled = false;
                btnRetrieveLicense.IsEnabled = true;
                btnRegister.IsEnabled = true;
            }
        }

        /// <summary>
        /// Cancels the leased license and deactivates it in the app. It then saves the surrender
        /// flag so it persists, and refreshes the tab to the unlicensed state.
        /// </summary>
        private void btnReleaseLicense_Click(object sender, RoutedEventArgs e)
        {
            Licensing.Management.CancelLeasedLicense();
            App.DeactivateLicense();
            Properties.Settings.Default.LicenseSurrendered = true;
            Properties.Settings.Default.Save();
            PopulateLicenseTab();
        }

        /// <summary>
        /// The surrender flag is cleared only in memory here. It is saved by OK or by a later
        /// release, and Cancel's reload undoes it. The check runs only when the add-in is not
        /// already licensed.
        /// </summary>
        private async void btnRetrieveLicense_Click(object sender, RoutedEventArgs e)
        {
            DockPane2.Properties.Settings.Default.LicenseSurrendered = false;
            if (!App.isLicensed)
            {
                await Licensing.Management.LicenseCheck2();
                if (App.isLicensed == false)
                {
                    App.DebugPrint("     (Initialize) Full License check failed");
                    PopulateLicenseTab();
                    // The failure text is set after PopulateLicenseTab, because that call writes
                    // its own message into txtErrorInfo and would replace this one.
                    txtErrorInfo.Content = "Unable to retrieve valid license for this machine/user. \nPlease confirm license or subscription status and retry";
                    return;
                }
                else
                {
                    PopulateLicenseTab();
                    App.DebugPrint("     License has been asserted.");
                    return;
                }
            }
        }

        /// <summary>
        /// After activation the tab is refreshed. The surrender flag is cleared in memory only when
        /// activation left the add-in licensed.
        /// </summary>
        private async void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            await Licensing.Management.ActivationMethodSelect();
            PopulateLicenseTab();

            if (App.isLicensed) { DockPane2.Properties.Settings.Default.LicenseSurrendered = false; }
        }


        /// <summary>
        /// Refreshes the tab, then replaces its message with the invalid-license-file text.
        /// </summary>
        private void btnImportLicense_Click(object sender, RoutedEventArgs e)
        {
            PopulateLicenseTab();
            txtErrorInfo.Content = "Invalid License file selected. Verify license is valid for this machine/user and not expired.";
        }

        /// <summary>
        /// Clears the stored license GUID and deletes the license file if it exists. It then runs
        /// the release steps, whose Save call also persists the cleared GUID.
        /// </summary>
        private void btnDestroyLicense_Click(object sender, RoutedEventArgs e)
        {
            DockPane2.Properties.Settings.Default.LicenseGUID = "";
            // The install location is joined by plain string concatenation, so it must already end
            // with a path separator.
            String LicenseFilepath = App.installLocation + "SN_license.xml";
            if (System.IO.File.Exists(LicenseFilepath)) { System.IO.File.Delete(LicenseFilepath); }
            btnReleaseLicense_Click(sender, e);
        }


        #endregion
        #region Default/Preference Selections

        private void cbxSaveToUpper_Checked(object sender, RoutedEventArgs e)
        {
        }
        private void cbxPromptForInit_Checked(object sender, RoutedEventArgs e)
        {
        }
        private void cbxAutoUpdate_Checked(object sender, RoutedEventArgs e)
        {
        }
        private void cbxExportAfterSave_Checked(object sender, RoutedEventArgs e)
        {
        }
        private void cbxCreateLegend_Checked(object sender, RoutedEventArgs e)
        {
        }
        private void cbxPlaceLegend_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void cbxAdvancedLogging_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void cbxGlobalLocationOverride_Checked(object sender, RoutedEventArgs e)
        {
        }


        private void GlobalOverrideLoation_Changed(object sender, RoutedEventArgs e)
        {
        }






        private void cbxModelLocationOverride_Checked(object sender, RoutedEventArgs e)
        {
        }
       


        private void cbxRestrictedMode_Checked(object sender, RoutedEventArgs e)
        {
        }






        #endregion
        #region Note Tree Manipulation

        /// <summary>
        /// Roots are active notes whose parent is "0", sorted by tag. Every other active note is a
        /// candidate child, and inactive notes are removed from both lists. The visible tree is
        /// cleared and then refilled, one item per root.
        /// </summary>
        void RebuildTree()
        {

            if (doc == null) { return; }
            txtAdvanvedControlNotice.Content = doc.Title +  " -- Advanced Controls and management for Keynotes";

            List<noteData> notelist_root = App.sndb.notes.Where(noteData => noteData.parent == "0").OrderBy(noteData => noteData.tag).ToList();
            List<noteData> notelist_child = App.sndb.notes.Where(noteData => noteData.parent != "0").ToList();

            notelist_root.RemoveAll(noteData => (noteData._active == false));
            notelist_child.RemoveAll(noteData => (noteData._active == false));
            // A child whose parent id is not among the active notes is reparented to "0" and added
            // to the roots. For example, a note with parent "17" goes to the top level when note
            // 17 is inactive. It is appended after the sort, so it comes after the sorted roots.
            foreach(noteData note in notelist_child)
            {
                if (notelist_root.FirstOrDefault(noteData => noteData._id == note.parent) == null && notelist_child.FirstOrDefault(noteData => noteData._id == note.parent) == null)
                {
                    App.DebugPrint("can't find parent -- P/Note: " + note.parent + " // " + note._id);
                    note.setParent("0");
                    notelist_root.Add(note);
                }
            }

            // Clearing first means a rebuild replaces the earlier items instead of adding a second
            // copy of them.
            if (SettingsNoteTree.Items.Count > 0) { SettingsNoteTree.Items.Clear(); }

            foreach (noteData note in notelist_root)
            {
                SettingsNoteTree.Items.Add(RecursiveItemGeneration(note, notelist_child));
            }
        }

        /// <summary>
        /// Builds the subtree depth-first, creating each child's item before its parent's item. Uid
        /// holds the note id, which FindSelection and ExpandedUIDs use to match an item back to its
        /// note.
        /// </summary>
        System.Windows.Controls.TreeViewItem RecursiveItemGeneration(noteData note, List<noteData> noteList)
        {
            List<noteData> calc_children = GetChildren(note, noteList);
            List<System.Windows.Controls.TreeViewItem> item_children = new List<TreeViewItem>();
            foreach (noteData child in calc_children)
            {
                item_children.Add(RecursiveItemGeneration(child, noteList));
            }
            System.Windows.Controls.TreeViewItem item = new System.Windows.Controls.TreeViewItem()
            { DataContext = "{Binding Path=PlacementTarget.DataContext, RelativeSource=Self}",
            Header = note.tag,
            Uid = note._id,
            AllowDrop = true};
            item.Expanded += new RoutedEventHandler(treeView_ItemExpanded);
            item.Collapsed += new RoutedEventHandler(treeView_ItemCollapsed);
            item.AllowDrop = true;
            item.Drop += new DragEventHandler(treeView_DragDrop);
            item.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            item.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            item.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            item.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            // Restores an expansion the user made before the tree was rebuilt.
            if (ExpandedUIDs.Contains(item.Uid)) { item.IsExpanded = true; }

            if (calc_children.Count() > 0) { item.ItemsSource = item_children; }
            // An item is bold when it has children or empty note text. Any other item uses normal
            // weight.
            if (calc_children.Count() > 0 || note.note == "") { item.FontWeight = FontWeights.DemiBold; } else { item.FontWeight = FontWeights.Normal; }


            // The tooltip holds the note text shortened by TruncateEllipses with a length of 60.
            if (note.note.Length > 0) { item.ToolTip = note.note.TruncateEllipses(60); }

            if (note._active == false)
            {
                item.FontStyle = FontStyles.Italic;
                item.Header = "~" + item.Header;
                item.ToolTip = "[DELETED] " + item.ToolTip;
                item.Foreground = Brushes.DarkRed;
            }

            return item;
        }

        /// <summary>
        /// Returns the candidates whose parent equals this note's id, sorted by tag. An empty
        /// candidate list gives a new empty list.
        /// </summary>
        List<noteData> GetChildren(noteData parent, List<noteData> potential_children)
        {
            if (potential_children.Count == 0) { return new List<noteData>(); }
            List<noteData> childList = potential_children.Where(noteData => noteData.parent == parent._id).ToList();
            return childList.OrderBy(noteData => noteData.tag).ToList();
        }

        /// <summary>
        /// Expanded is a routed event; it is marked handled so it does not bubble on to the parent
        /// items and record them too.
        /// </summary>
        void treeView_ItemExpanded(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = sender as TreeViewItem;
            ExpandedUIDs.Add(item.Uid);
            e.Handled = true;
        }

        /// <summary>
        /// Removes one matching Uid, so a rebuild no longer reopens this item. The event is marked
        /// handled for the same reason as Expanded.
        /// </summary>
        void treeView_ItemCollapsed(object sender, RoutedEventArgs e)
        {
            TreeViewItem item = sender as TreeViewItem;
            ExpandedUIDs.Remove(item.Uid);
            e.Handled = true;
        }

        private void treeView_ItemDrag(object sender, DragEventArgs e)
        {
            
        }

        /// <summary>
        /// Shows a message naming the drop target's Source.
        /// </summary>
        private void treeView_DragDrop(object sender, DragEventArgs e)
        {
            Util.InfoMsg("Drag Drop on to:" + e.Source.ToString());
        }

        private void SettingsNoteTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            FindSelection(sender as TreeView);
        }

        /// <summary>
        /// Finds the note whose _id matches the selected item's Uid, enables the edit button and
        /// shows that note's text.
        /// </summary>
        void FindSelection(TreeView tree)
        {

            TreeViewItem item = (TreeViewItem)tree.SelectedItem;
            if (item != null)
            {
                noteData note = App.sndb.notes.FirstOrDefault(noteData => noteData._id == item.Uid);

                btnNoteEdit.IsEnabled = true;

                txtNoteContents.Text = note.note;
            }
        }

        #endregion


        #region File Browsing and Entry

        #region Global Template Browse
        /// <summary>
        /// Uses a Windows Forms file dialog that opens on the .txt filter and accepts one existing
        /// file. The chosen path only fills the text box; it is stored when OK is pressed with the
        /// global override ticked.
        /// </summary>
        private void btnBrowseTemplate_Click(object sender, RoutedEventArgs e)
        {

            System.Windows.Forms.OpenFileDialog template = new System.Windows.Forms.OpenFileDialog();
            template.Title = "File Select : Keynote TXT file";
            template.Filter = "TXT Files (*.txt)|*.txt|Keynote files (*.note)|*.note";
            template.FilterIndex = 1;
            template.CheckFileExists = true;
            template.DereferenceLinks = true;
            template.Multiselect = false;
            template.ShowReadOnly = false;
            template.RestoreDirectory = true;

            if (template.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // A path that no longer exists at this point produces a message and leaves the
                // text box unchanged.
                if (File.Exists(template.FileName))
                {
                    txtGlobalOverrideLocation.Text = template.FileName;
                }
                else
                {
                    Util.InfoMsg2("Invalid Selection", "File selected unable to be parsed. Please review file in text editor and try again. \n\nFilename: " + template.SafeFileName, showCancel: true);
                }
            }
        }
        #endregion


        #endregion
    }

}
