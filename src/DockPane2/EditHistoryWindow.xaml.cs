/*
 * Builds a window that lists one note's edit history as stacked, collapsible entries and shows
 * each entry's text as a word-level diff against the entry after it in the list. The note is
 * captured from App.currentAction when the window is constructed. setupWindow rebuilds the whole
 * view from the note's _editHistory when the page loads and again after a revert. Each entry is a
 * small grid whose header row is always visible and whose four detail rows are zero height until
 * expanded, so the outer grid row that holds it must be resized at the same time. ParseChanges
 * produces parallel word and flag lists, and GetFormattedNote turns them into coloured text runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Linq;

namespace DockPane2
{
    /// <summary>
    /// Interaction logic for EditHistoryWindow.xaml
    /// </summary>
    /// 
    public partial class EditHistoryWindow
    {
        /// <summary>
        /// The note this window shows, set by its constructor; each window keeps its own.
        /// </summary>
        noteData windowNote;
        /// <summary>
        /// Reads App.currentAction.cmdData once and keeps that reference, so the window goes on
        /// showing the same note even if the shared current action later points elsewhere. The
        /// action must already hold the note when the window is created.
        /// </summary>
        public EditHistoryWindow()
        {
            this.InitializeComponent();
            windowNote = App.currentAction.cmdData;
        }
        
        internal void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            ////build revision history page
            setupWindow();
        }

        /// <summary>
        /// Empties mainGrid and regenerates it from scratch, so calling it again after a change
        /// gives a fresh view instead of appending duplicates. The outer grid gets two rows per
        /// edit: a 15-pixel spacer, then the row that holds the entry. Entry k therefore sits in
        /// row 2k+1; for example, the third edit is placed in row 5.
        /// </summary>
        private void setupWindow()
        {
            this.mainGrid.Children.Clear();
            //grid to contain all of the edits
            Grid grid = new Grid();
            grid.Background = Brushes.White;
                        
            grid.Margin = new Thickness(25);

            foreach (editData editEntry in windowNote._editHistory)
            {
                // Per-entry grid: row 0 is the 25-pixel header, row 1 holds the tag and parent
                // labels, row 2 their values, row 3 the contents label and row 4 the contents.
                Grid targetGrid = new Grid();

                //build definitions
                RowDefinition rowDef1 = new RowDefinition();
                RowDefinition rowDef2 = new RowDefinition();
                RowDefinition rowDef3 = new RowDefinition();
                RowDefinition rowDef4 = new RowDefinition();
                RowDefinition rowDef5 = new RowDefinition();

                ColumnDefinition colDef1 = new ColumnDefinition();
                ColumnDefinition colDef2 = new ColumnDefinition();
                ColumnDefinition colDef3 = new ColumnDefinition();
                ColumnDefinition colDef4 = new ColumnDefinition();
                ColumnDefinition colDef5 = new ColumnDefinition();
                ColumnDefinition colDef6 = new ColumnDefinition();

                // Only the header row has height, so an entry starts collapsed to its header;
                // collapseBut_Click later gives rows 1 to 4 their sizes.
                rowDef1.Height = new GridLength(25);
                rowDef2.Height = new GridLength(00);
                rowDef3.Height = new GridLength(00);
                rowDef4.Height = new GridLength(00);
                rowDef5.Height = new GridLength(00);

                // Fixed widths fit the expand button, the revert button, the "user:" label, the
                // user name and the date, 280 pixels in all. The fifth column keeps its default
                // star width and takes whatever space is left.
                colDef1.Width = new GridLength(24);
                colDef2.Width = new GridLength(24);
                colDef3.Width = new GridLength(42);
                colDef4.Width = new GridLength(50);
                colDef6.Width = new GridLength(140);

                targetGrid.RowDefinitions.Add(rowDef1);
                targetGrid.RowDefinitions.Add(rowDef2);
                targetGrid.RowDefinitions.Add(rowDef3);
                targetGrid.RowDefinitions.Add(rowDef4);
                targetGrid.RowDefinitions.Add(rowDef5);

                targetGrid.ColumnDefinitions.Add(colDef1);
                targetGrid.ColumnDefinitions.Add(colDef2);
                targetGrid.ColumnDefinitions.Add(colDef3);
                targetGrid.ColumnDefinitions.Add(colDef4);
                targetGrid.ColumnDefinitions.Add(colDef5);
                targetGrid.ColumnDefinitions.Add(colDef6);

                //top header rest of header
                Rectangle headerBackground = new Rectangle();
                headerBackground.Fill = Brushes.LightGray;
                Grid.SetRow(headerBackground, 0);
                Grid.SetColumn(headerBackground, 0);
                Grid.SetColumnSpan(headerBackground, 6);
                targetGrid.Children.Add(headerBackground);

                //main section of box
                Rectangle contents = new Rectangle();
                contents.Fill = Brushes.WhiteSmoke;
                // Starting at row 1 with a span of 5, this rectangle covers every detail row; WPF
                // clamps the span to the four rows that exist below the header.
                Grid.SetRow(contents, 1);
                Grid.SetColumn(contents, 0);
                Grid.SetColumnSpan(contents, 6);
                Grid.SetRowSpan(contents, 5);
                targetGrid.Children.Add(contents);

                //header bottom border
                Border headerBorderBottom = new Border();
                headerBorderBottom.BorderThickness = new Thickness(0, 0, 0, 1);
                headerBorderBottom.BorderBrush = Brushes.LightGray;
                // A bottom edge only, placed on row 2, draws the line between the tag and parent
                // values and the contents label below them.
                Grid.SetRow(headerBorderBottom, 2);
                Grid.SetColumnSpan(headerBorderBottom, 6);
                targetGrid.Children.Add(headerBorderBottom);

                //overall dividing border
                Border divBorder = new Border();
                divBorder.BorderThickness = new Thickness(1);
                divBorder.BorderBrush = Brushes.LightGray;
                // No row is set, so this border starts at row 0 and with its span of 5 outlines
                // the whole entry.
                Grid.SetColumn(divBorder, 0);
                Grid.SetColumnSpan(divBorder, 6);
                Grid.SetRowSpan(divBorder, 5);
                targetGrid.Children.Add(divBorder);

                //extra top border
                Border mainBorder = new Border();
                mainBorder.BorderThickness = new Thickness(1);
                mainBorder.BorderBrush = Brushes.Gray;
                Grid.SetRow(mainBorder, 0);
                Grid.SetColumnSpan(mainBorder, 6);
                targetGrid.Children.Add(mainBorder);

                Button expandButton = new Button();
                expandButton.BorderBrush = Brushes.Gray;
                expandButton.Content = "▼";
                expandButton.ToolTip = "Expand edit history entry";
                expandButton.Name = "revBut_" + editEntry._id;
                // collapseBut_Click reaches the entry grid and the outer grid through Parent, so
                // this button must stay a direct child of targetGrid, and targetGrid must stay a
                // direct child of the outer grid.
                expandButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(collapseBut_Click));
                Grid.SetRow(expandButton, 0);
                Grid.SetColumn(expandButton, 0);
                // The list's first element is treated as the current version and opens expanded.
                // Its detail rows get 15, 20, 15 and 100 pixels, 150 in all, which with the
                // 25-pixel header matches the 175-pixel outer row set further down.
                if (editEntry == windowNote._editHistory[0])
                {
                    expandButton.Content = "▲";
                    expandButton.ToolTip = "Collapse edit history entry";
                    targetGrid.RowDefinitions[1].Height = new GridLength(175 - 160);
                    targetGrid.RowDefinitions[2].Height = new GridLength(180 - 160);
                    targetGrid.RowDefinitions[3].Height = new GridLength(175 - 160);
                    targetGrid.RowDefinitions[4].Height = new GridLength(260 - 160);
                }
                targetGrid.Children.Add(expandButton);

                Button revertButton = new Button();
                revertButton.BorderBrush = Brushes.Gray;
                revertButton.Content = "≡←";
                revertButton.ToolTip = "Revert Note to this version";
                revertButton.Name = "revBut_" + editEntry._id;
                revertButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(revertButton_Click));
                // Uid carries the edit id so revertButton_Click can find this same edit in the
                // history.
                revertButton.Uid = editEntry._id;
                Grid.SetRow(revertButton, 0);
                Grid.SetColumn(revertButton, 1);
                // The first entry is the note as it stands now, so reverting to it is disabled.
                if (editEntry == windowNote._editHistory[0])
                {
                    revertButton.ToolTip = "Current Version.";
                    revertButton.IsEnabled = false;

                }
                targetGrid.Children.Add(revertButton);

                TextBlock userLabel = new TextBlock();
                userLabel.Text = "user:";
                userLabel.FontFamily = new FontFamily("Consolas");
                userLabel.FontSize = 10;
                userLabel.FontWeight = FontWeights.Normal;
                userLabel.Foreground = Brushes.Black;
                userLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                userLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                userLabel.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(userLabel, 0);
                Grid.SetColumn(userLabel, 2);
                Grid.SetColumnSpan(userLabel, 1);
                targetGrid.Children.Add(userLabel);

                TextBlock user = new TextBlock();
                user.Text = editEntry._user;
                user.FontFamily = new FontFamily("Consolas");
                user.FontSize = 12;
                user.FontWeight = FontWeights.Normal;
                user.Foreground = Brushes.Black;
                user.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                user.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                user.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(user, 0);
                Grid.SetColumn(user, 3);
                Grid.SetColumnSpan(user, 2);
                targetGrid.Children.Add(user);

                TextBlock date = new TextBlock();
                date.Text = Util.GetDateTime(editEntry);
                date.FontFamily = new FontFamily("Consolas");
                date.FontSize = 12;
                date.FontWeight = FontWeights.Normal;
                date.Foreground = Brushes.Black;
                date.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                date.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                date.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(date, 0);
                Grid.SetColumn(date, 5);
                targetGrid.Children.Add(date);

                TextBlock tagLabel = new TextBlock();
                tagLabel.Text = "Note Tag:";
                tagLabel.FontFamily = new FontFamily("Consolas");
                tagLabel.FontSize = 10;
                tagLabel.FontWeight = FontWeights.Normal;
                tagLabel.Foreground = Brushes.Black;
                tagLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                tagLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                tagLabel.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(tagLabel, 1);
                Grid.SetColumn(tagLabel, 0);
                Grid.SetColumnSpan(tagLabel, 4);
                targetGrid.Children.Add(tagLabel);

                TextBlock parentLabel = new TextBlock();
                parentLabel.Text = "Note Parent Category";
                parentLabel.FontFamily = new FontFamily("Consolas");
                parentLabel.FontSize = 10;
                parentLabel.FontWeight = FontWeights.Normal;
                parentLabel.Foreground = Brushes.Black;
                parentLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                parentLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                parentLabel.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(parentLabel, 1);
                Grid.SetColumn(parentLabel, 4);
                Grid.SetColumnSpan(parentLabel, 2);
                targetGrid.Children.Add(parentLabel);

                TextBlock tagContent = new TextBlock();
                tagContent.Text = editEntry._tag;
                tagContent.FontFamily = new FontFamily("Consolas");
                tagContent.FontSize = 12;
                tagContent.FontWeight = FontWeights.Bold;
                tagContent.Foreground = Brushes.Black;
                tagContent.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                tagContent.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                tagContent.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(tagContent, 2);
                Grid.SetColumn(tagContent, 0);
                Grid.SetColumnSpan(tagContent, 4);
                targetGrid.Children.Add(tagContent);

                TextBlock parentContent = new TextBlock();
                // The parent is looked up by id among all notes in App.sndb. If no note has that
                // id, placeholder text is shown instead of failing.
                noteData parentNote = App.sndb.notes.FirstOrDefault(noteData => noteData._id == editEntry._parent_id);
                if (parentNote != null)
                {
                    parentContent.Text = parentNote.tag;
                }
                else
                {
                    parentContent.Text = "--parent not found--";
                }
                parentContent.FontFamily = new FontFamily("Consolas");
                parentContent.FontSize = 12;
                parentContent.FontWeight = FontWeights.Bold;
                parentContent.Foreground = Brushes.Black;
                parentContent.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                parentContent.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                parentContent.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(parentContent, 2);
                Grid.SetColumn(parentContent, 4);
                Grid.SetColumnSpan(parentContent, 2);
                targetGrid.Children.Add(parentContent);

                TextBlock noteContentLabel = new TextBlock();
                noteContentLabel.Text = "Note Contents:";
                noteContentLabel.FontFamily = new FontFamily("Consolas");
                noteContentLabel.FontSize = 10;
                noteContentLabel.FontWeight = FontWeights.Normal;
                noteContentLabel.Foreground = Brushes.Black;
                noteContentLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                noteContentLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                noteContentLabel.Margin = new Thickness(4, 0, 4, 0);
                Grid.SetRow(noteContentLabel, 3);
                Grid.SetColumn(noteContentLabel, 0);
                Grid.SetColumnSpan(noteContentLabel, 4);
                targetGrid.Children.Add(noteContentLabel);

                ScrollViewer detailsScrollViewer = new ScrollViewer();
                // The contents are this edit diffed against the entry after it in the same history
                // list; see GetFormattedNote.
                TextBlock details = GetFormattedNote(editEntry, windowNote._editHistory);

                details.FontFamily = new FontFamily("Consolas");
                details.FontSize = 12;
                details.Margin = new Thickness(4, 0, 4, 0);
                details.TextWrapping = TextWrapping.Wrap;
                // Wrapping inside a scroll viewer keeps long contents within the fixed 100-pixel
                // contents row when expanded.
                detailsScrollViewer.Content = details;                
                Grid.SetRow(detailsScrollViewer, 4);
                Grid.SetColumn(detailsScrollViewer, 0);
                Grid.SetColumnSpan(detailsScrollViewer, 6);
                targetGrid.Children.Add(detailsScrollViewer);

                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions[grid.RowDefinitions.Count - 1].Height = new GridLength(15);
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions[grid.RowDefinitions.Count - 1].Height = new GridLength(25);
                // The first entry's outer row is 175, the 25-pixel header plus its 150 pixels of
                // detail rows, so it fits expanded; every other entry gets 25, just the header.
                // These numbers must agree with collapseBut_Click.
                if (editEntry == windowNote._editHistory[0])
                {
                    grid.RowDefinitions[grid.RowDefinitions.Count - 1].Height = new GridLength(200 - 25);
                }

                // Count - 1 is the row just added, the one after the spacer.
                Grid.SetRow(targetGrid, grid.RowDefinitions.Count - 1);
                grid.Children.Add(targetGrid);

            }

            // The whole list scrolls, so a long history can exceed the window height.
            ScrollViewer scrollViewer = new ScrollViewer();
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scrollViewer.Content = grid;

            mainGrid.Children.Add(scrollViewer);

        }

        /// <summary>
        /// Toggles one entry by setting both its own detail rows and the height of the outer row
        /// that holds it. Changing only one of them would either clip the details or leave a blank
        /// gap. The open or closed state is read from row 1's ActualHeight, the height from the
        /// last layout pass, so no separate flag is kept.
        /// </summary>
        private void collapseBut_Click(Object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            Grid grid = (Grid)button.Parent;
            Grid source = (Grid)grid.Parent;

            if (grid.RowDefinitions[1].ActualHeight > 0)
            {
                button.Content = "▼";
                button.ToolTip = "Expand edit history entry";
                grid.RowDefinitions[1].Height = new GridLength(0);
                grid.RowDefinitions[2].Height = new GridLength(0);
                grid.RowDefinitions[3].Height = new GridLength(0);
                grid.RowDefinitions[4].Height = new GridLength(0);

                // Grid.GetRow gives the entry's own outer row, so only that row shrinks back to
                // the 25-pixel header.
                source.RowDefinitions[Grid.GetRow(grid)].Height = new GridLength(25);
            }
            else
            {
                button.Content = "▲";
                button.ToolTip = "Collapse edit history entry";
                // These are the same heights setupWindow uses for the first entry. Keep the two
                // places in step, since the outer 175 must equal 25 plus their 150 total.
                grid.RowDefinitions[1].Height = new GridLength(175 - 160);
                grid.RowDefinitions[2].Height = new GridLength(180 - 160);
                grid.RowDefinitions[3].Height = new GridLength(175 - 160);
                grid.RowDefinitions[4].Height = new GridLength(260 - 160);

                source.RowDefinitions[Grid.GetRow(grid)].Height = new GridLength(200 - 25);
            }

        }

        /// <summary>
        /// Reverting appends a new edit carrying the chosen version's tag, text and parent instead
        /// of removing later edits. Its user field is the current user followed by the old edit's
        /// timestamp. The window then redraws from the updated history.
        /// </summary>
        private void revertButton_Click(Object sender, RoutedEventArgs e)
        {
            Button senderButton = sender as Button;
            String editID = senderButton.Uid;


            // The note is taken out of App.sndb.notes while its history changes and added back
            // once AddEdit has run.
            App.sndb.notes.Remove(windowNote);

            // The id comes from the clicked button's Uid. First throws InvalidOperationException
            // if no edit in the history has that id.
            editData replacingNote = windowNote._editHistory.First(editData => editData._id == editID);
            editData replacementNote = new editData(replacingNote._tag, 
                replacingNote._note, replacingNote._parent_id, App.currentUser + " (Reverted from " + Util.GetDateTime(replacingNote) + ")");

            windowNote.AddEdit(replacementNote);
            App.sndb.notes.Add(windowNote);

            // Sets the shared command to Refresh and raises App.Event so other parts of the app
            // can react before this window rebuilds itself.
            App.currentAction.cmdType = CommandType.Refresh;
            App.Event.Raise();

            setupWindow();
        }

        /// <summary>
        /// Diffs an edit against the element after it in fullList, which is treated as the previous
        /// version, and renders each word as a Run: removed words dark red on pale red with
        /// strikethrough, added words dark green on pale green, unchanged words grey. If the target
        /// is the last element or is not in the list, there is nothing to compare with, so every
        /// word is marked added. For a list of three, indices 0 and 1 are diffed against 1 and 2,
        /// while index 2 shows entirely green.
        /// </summary>
        private TextBlock GetFormattedNote(editData target, List<editData> fullList)
        {
            TextBlock details = new TextBlock();
            revisionHistory masterList = new revisionHistory();
            int targetIndex = fullList.IndexOf(target);

            if (targetIndex == -1 || targetIndex > fullList.Count - 2)
            {
                masterList = ParseChanges(target._note);
            }
            else
            {
                masterList = ParseChanges(target._note, fullList[targetIndex + 1]._note);
            }


            // prev starts at 2, a value no flag takes, so the first word gets no leading space.
            int prev = 2;
            //create the new note using the information stored
            for (int i = 0; i < masterList.wordList.Count; i++)
            {
                Brush fadeGreen = new SolidColorBrush(Color.FromRgb(235, 255, 235));
                Brush darkGreen = new SolidColorBrush(Color.FromRgb(0, 50, 0));
                Brush fadeRed = new SolidColorBrush(Color.FromRgb(255, 235, 235));
                Brush darkRed = new SolidColorBrush(Color.FromRgb(50, 0, 0));
                Brush background = Brushes.WhiteSmoke;
                Brush foreground = Brushes.Gray;
                TextDecorationCollection fontEffect = new TextDecorationCollection();
                if (masterList.changeFlag[i] == -1)
                {
                    background = fadeRed;
                    foreground = darkRed;
                    fontEffect = TextDecorations.Strikethrough;
                }
                if (masterList.changeFlag[i] == 1)
                {
                    background = fadeGreen;
                    foreground = darkGreen;
                }

                // A space run goes before each word after the first. It copies the word's
                // background and strikethrough only when this word has the same flag as the one
                // before, so a stretch of removed words reads as one continuous struck band. For
                // flags 0, -1, -1, the first space is plain and the second is red and struck
                // through.
                Run space = new Run();
                space.Text = " ";
                space.Background = Brushes.WhiteSmoke;
                if (masterList.changeFlag[i] == prev)
                {
                    space.Background = background;
                    space.TextDecorations = fontEffect;
                }
                if (prev != 2)
                {
                    details.Inlines.Add(space);
                }

                prev = masterList.changeFlag[i];

                Run word = new Run();
                word.Text = masterList.wordList[i];
                word.Background = background;
                word.Foreground = foreground;
                word.TextDecorations = fontEffect;
                details.Inlines.Add(word);

            }
            return details;
        }

        /// <summary>
        /// Word-level diff that turns oldVersion (textA) into newVersion (textB). Pointers PA and
        /// PB walk both texts and emit each word once, in reading order, with flag 0 for kept, 1
        /// for added or -1 for removed. Text is split only on single spaces, so a line break stays
        /// inside its neighbouring word.
        /// </summary>
        private revisionHistory ParseChanges(string newVersion, string oldVersion)
        {
            revisionHistory reviseText = new revisionHistory();
            string[] spaces = new string[] { " " };
            List<string> textB = newVersion.Split(spaces, StringSplitOptions.RemoveEmptyEntries).ToList(); //treat words like characters
            List<string> textA = oldVersion.Split(spaces, StringSplitOptions.RemoveEmptyEntries).ToList();

            //marks corresponding changes in the text
            int PA = 0;
            int PB = 0;
            // Every pass advances PA, PB or both, so one side always runs out before this bound is
            // reached and the branch below adds the remainder. With two empty texts the body never
            // runs and the result is empty.
            for (int i = 0; i < textA.Count + textB.Count; i++)
            {
                // Once one side is used up, whatever remains on the other is all added (new text)
                // or all removed (old text). If both run out together, the first branch adds
                // nothing and ends the loop.
                if (PA == textA.Count || PB == textB.Count)
                {
                    if (PA == textA.Count)
                    {
                        for (int j = PB; j < textB.Count; j++)
                        {
                            reviseText.wordList.Add(textB[j]);
                            reviseText.changeFlag.Add(1);
                        }
                        break;
                    }
                    else
                    {
                        for (int j = PA; j < textA.Count; j++)
                        {
                            reviseText.wordList.Add(textA[j]);
                            reviseText.changeFlag.Add(-1);
                        }
                        break;
                    }
                }
                // Matching words are kept with flag 0, and both pointers move on.
                if (textA[PA] == textB[PB])
                {
                    reviseText.wordList.Add(textA[PA]);
                    reviseText.changeFlag.Add(0);
                    PA++;
                    PB++;
                }
                else
                {
                    // An old word that does not occur in the rest of the new text can only have
                    // been removed.
                    if (textB.IndexOf(textA[PA], PB) == -1)
                    {
                        reviseText.wordList.Add(textA[PA]);
                        reviseText.changeFlag.Add(-1);
                        PA++;
                        continue;
                    }
                    else if (!inOrder(textA, PA, PA + 1, textB, PB))
                    {
                        reviseText.wordList.Add(textA[PA]);
                        reviseText.changeFlag.Add(-1);
                        PA++;
                        continue;
                    }
                    else
                    {
                        reviseText.wordList.Add(textB[PB]);
                        reviseText.changeFlag.Add(1);
                        PB++;
                        continue;
                    }
                }
            }

            return reviseText;
        }

        /// <summary>
        /// Used when there is no previous version: every word is flagged 1, so the whole note shows
        /// as added.
        /// </summary>
        private revisionHistory ParseChanges(string newVersion)
        {
            revisionHistory reviseText = new revisionHistory();
            string[] spaces = new string[] { " " };
            List<string> textB = newVersion.Split(spaces, StringSplitOptions.RemoveEmptyEntries).ToList(); //treat words like characters

            foreach(string textWordB in textB)
            {
                reviseText.wordList.Add(textWordB);
                reviseText.changeFlag.Add(1);
            }

            return reviseText;
        }

        /// <summary>
        /// Returns whether SA[PA1] occurs in SB, at or after PB1, before the next later word of SA
        /// that occurs there at all. Words from PA2 onward that are missing from SB are skipped by
        /// recursing with PA2 + 1. If PA2 runs past the end of SA, the answer is true. ParseChanges
        /// calls this only after finding SA[PA1], so t1 is not -1 there. Equal positions, as when
        /// both words are identical, give false.
        /// </summary>
        private bool inOrder(List<string> SA, int PA1, int PA2, List<string> SB, int PB1)
        {
            if (PA2 >= SA.Count())
            {
                return true;
            }
            int t1 = SB.IndexOf(SA[PA1], PB1);
            int t2 = SB.IndexOf(SA[PA2], PB1);
            if (t2 == -1)
            {
                return inOrder(SA, PA1, PA2 + 1, SB, PB1);
            }
            if (t1 < t2)
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Holds a diff result as two parallel lists: wordList[i] has flag changeFlag[i], where -1
    /// means removed, 0 unchanged and 1 added. Both lists must grow together, since
    /// GetFormattedNote indexes changeFlag by wordList position.
    /// </summary>
    class revisionHistory
    {
        internal List<string> wordList { get; set; }
        internal List<int> changeFlag { get; set; }

        internal revisionHistory()
        {
            wordList = new List<string>();
            changeFlag = new List<int>();
        }

    }
    /// <summary>
    /// Button whose content is a horizontal StackPanel holding an Image followed by a TextBlock,
    /// with 10 pixels between them and 10 pixels of margin around the panel. Callers reach the
    /// picture through the internal _image field; the text block is private to the class.
    /// </summary>
    class ImageButton : Button
    {
        /// <summary>
        /// Creates an image button control
        /// </summary>
        internal ImageButton()
            : base()
        {
            StackPanel stackPanel = new StackPanel();
            stackPanel.Orientation = Orientation.Horizontal;
            stackPanel.Margin = new Thickness(10);

            _image = new Image();
            _image.Margin = new Thickness(0, 0, 10, 0);
            stackPanel.Children.Add(_image);

            _textBlock = new TextBlock();
            stackPanel.Children.Add(_textBlock);

            this.Content = stackPanel;
        }

        /// <summary>
        /// The image control of the button
        /// </summary>
        internal Image _image;
        /// <summary>
        /// The text block control of the button
        /// </summary>
        private TextBlock _textBlock;
    }
}
