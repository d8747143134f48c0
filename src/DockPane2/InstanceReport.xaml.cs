/*
 * Builds a window that lists each reference RvtNotes.GatherReferences returns for the keynote
 * selected in the note window, one striped grid row per tag. setupWindow finds the active note in
 * App.sndb by the UID label text, collects its tags and then either reports that none exist and
 * closes, or adds the row controls and shows the window itself. The view-name text, the
 * sheet-number text and the jump button each store an element UniqueId in their Tag. jumpBut_Click
 * reads that id, makes the element the active Revit view and brings Revit to the front, while the
 * delete button only shows a message.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace DockPane2
{
	/// <summary>
	/// Interaction logic for InstanceReport.xaml
	/// </summary>
	public partial class InstanceReport : Window
	{
		public InstanceReport(Document doc)
		{
			InitializeComponent();
			// setupWindow ends by calling Show() or Close() itself, so the title is assigned after
			// the window is already visible or closed.
			setupWindow(doc);
			Title = BuildOptionStrings.getString(BuildOptionStrings.StringName.PaneTitle) + " - Note Usage Report";
		}

		private void setupWindow(Document doc)
		{
			// Matches the note whose _id equals the UID label in the note window; the rest of the
			// report is built for this note's tag.
			var activeNote = App.sndb.notes.FirstOrDefault(noteData => noteData._id == App.noteWindow.label_UID.Text);
			var instanceList = RvtNotes.GatherReferences(doc, activeNote.tag);
			header.Text = "Instance report for keynote " + activeNote.tag;

			// With no placed instances only the message is shown: the window closes unshown.
			if (instanceList.Count == 0)
			{
				Util.InfoMsg("Keynote " + activeNote.tag + " not found within the active model");
				Close();
				return;
			}

			// This combo box is never placed in the grid. It only holds one item per active note's
			// tag, and every row's combo uses its Items as ItemsSource.
			var cbox = new ComboBox();
			foreach (var note in App.sndb.notes.Where(noteData => noteData._active))
			{
				var comboBoxItem = new ComboBoxItem();
				comboBoxItem.Content = note.tag;
				comboBoxItem.VerticalAlignment = VerticalAlignment.Center;
				cbox.Items.Add(comboBoxItem);
			}

			foreach (var noteTag in instanceList)
			{
				// The new row's index is the row count before adding, so rows append after any
				// already defined. Even indexes get a gray fill, which gives alternating stripes.
				var row = containerGrid.RowDefinitions.Count;
				var rowDef = new RowDefinition();
				rowDef.Height = new GridLength(20);
				containerGrid.RowDefinitions.Add(rowDef);

				// add rectangle first
				var rect = new Rectangle();
				if (row % 2 == 0)
				{
					rect.Fill = Brushes.LightGray;
				}				
				Grid.SetRow(rect, row);
				Grid.SetColumn(rect, 0);
				Grid.SetColumnSpan(rect, 7);

				// The rectangle and border go into Children before the row's controls, so they
				// render beneath them.
				containerGrid.Children.Add(rect);

				// then border
				var border = new Border();
				border.BorderThickness = new Thickness(1);
				border.BorderBrush = Brushes.Gray;
				Grid.SetRow(border, row);
				Grid.SetColumn(border, 0);
				Grid.SetColumnSpan(border, 7);
				containerGrid.Children.Add(border);

				// then text fields
				var viewName = new TextBlock();
				// The row describes the view that owns the tag, and its UniqueId becomes the jump
				// target for both the name text and the reference button.
				var referencedView = doc.GetElement(noteTag.OwnerViewId) as Autodesk.Revit.DB.View;
				Grid.SetColumn(viewName, 4);
				Grid.SetRow(viewName, row);
				viewName.Padding = new Thickness(5);
				viewName.VerticalAlignment = VerticalAlignment.Center;
				viewName.Text = referencedView.Name;
				viewName.Tag = referencedView.UniqueId;
				viewName.ToolTip = "Click to open referenced view";
				viewName.MouseLeftButtonUp += jumpBut_Click;
				containerGrid.Children.Add(viewName);

				// Add the two buttons
				var deleteBut = new Button();
				var deleteImage = new Image();
				Grid.SetColumn(deleteBut, 0);
				Grid.SetRow(deleteBut, row);
				var delButGrid = new Grid();
				delButGrid.RowDefinitions.Add(new RowDefinition());
				delButGrid.ColumnDefinitions.Add(new ColumnDefinition());
				deleteImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly, RibbonBuilder.IconResourcePath("Delete", "16"));
				deleteImage.Stretch = Stretch.Uniform;
				deleteImage.Height = 18;
				deleteBut.Content = delButGrid;
				delButGrid.Children.Add(deleteImage);
				deleteBut.Width = 18;
				deleteBut.Height = 18;
				deleteBut.BorderThickness = new Thickness(0);
				deleteBut.Background = Brushes.Transparent;
				deleteBut.ToolTip = "Delete note instance (feature not yet active)";
				// The Tag is stored for a delete action, but delBut_Click does not read it.
				deleteBut.Tag = noteTag.UniqueId;
				deleteBut.Click += delBut_Click;
				containerGrid.Children.Add(deleteBut);

				var referenceBut = new Button();
				var referenceImage = new Image();
				Grid.SetColumn(referenceBut, 1);
				Grid.SetRow(referenceBut, row);
				var referenceButGrid = new Grid();
				referenceButGrid.RowDefinitions.Add(new RowDefinition());
				referenceButGrid.ColumnDefinitions.Add(new ColumnDefinition());
				referenceImage.Source = RibbonBuilder.GetBitmapImage(typeof(App).Assembly, RibbonBuilder.IconResourcePath("Revert", "24"));
				referenceImage.Stretch = Stretch.Uniform;
				referenceImage.Height = 18;
				referenceBut.Content = referenceButGrid;
				referenceButGrid.Children.Add(referenceImage);
				referenceBut.Width = 18;
				referenceBut.Height = 18;
				referenceBut.BorderThickness = new Thickness(0);
				referenceBut.Background = Brushes.Transparent;
				referenceBut.ToolTip = "Open Referenced View";
				referenceBut.Tag = referencedView.UniqueId;
				referenceBut.Click += jumpBut_Click;
				containerGrid.Children.Add(referenceBut);

				// add combo to 3rd column
				var newCbx = new ComboBox();
				newCbx.ItemsSource = cbox.Items;
				Grid.SetColumn(newCbx, 2);
				Grid.SetRow(newCbx, row);
				// The combo preselects the item whose content equals the active note's tag. It is
				// disabled, so it only displays the tag.
				newCbx.SelectedItem = newCbx.Items.OfType<ComboBoxItem>().FirstOrDefault(ComboBoxItem => (string)ComboBoxItem.Content == activeNote.tag);
				newCbx.IsEnabled = false;
				containerGrid.Children.Add(newCbx);
				
				// add tagged element name
				var tagSource = noteTag.GetTaggedLocalElement();
				var elementName = new TextBlock();
				Grid.SetColumn(elementName, 3);
				Grid.SetRow(elementName, row);
				elementName.Padding = new Thickness(5);
				elementName.VerticalAlignment = VerticalAlignment.Center;
				// A tag on an element of a linked model has no local element; it reads "n/a".
				elementName.Text = tagSource == null ? "n/a" : tagSource.Name;
				containerGrid.Children.Add(elementName);

				// add sheet number
				var sheetName = new TextBlock();
				Grid.SetColumn(sheetName, 5);
				Grid.SetRow(sheetName, row);
				sheetName.Padding = new Thickness(5);
				sheetName.VerticalAlignment = VerticalAlignment.Center;
				// AsString returns null when the view has no sheet number, which the next check
				// turns into "n/a".
				sheetName.Text = referencedView.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER).AsString();
				if (sheetName.Text == null)
				{
					sheetName.Text = "n/a";
					sheetName.Tag = "";
				}
				else
				{
					sheetName.ToolTip = "Click to open referenced sheet";
					// The sheet is looked up in the active UI document by number. Only a single
					// match makes the text clickable; zero or several matches leave it as plain
					// text.
					var sheets = new FilteredElementCollector(App._uiapp.ActiveUIDocument.Document).WhereElementIsNotElementType().OfClass(typeof(ViewSheet))
						.Cast<ViewSheet>().Where(i => i.SheetNumber == sheetName.Text).ToList();
					if (sheets.Count == 1)
					{
						sheetName.Tag = sheets[0].UniqueId;
						sheetName.MouseLeftButtonUp += jumpBut_Click;
					}
				}

				// add note tag text
				var tagText = new TextBlock();
				Grid.SetColumn(tagText, 6);
				Grid.SetRow(tagText, row);
				tagText.Padding = new Thickness(5);
				tagText.VerticalAlignment = VerticalAlignment.Center;
				// The tag text is shown only when the view has a sheet number; otherwise the
				// column reads "--".
				if (sheetName.Text == "n/a")
				{
					tagText.Text = "--";
				}
				else
				{
					tagText.Text = noteTag.TagText;
				}
				containerGrid.Children.Add(tagText);

				containerGrid.Children.Add(sheetName);
			}
			Show();
		}

		private void delBut_Click(object sender, RoutedEventArgs e)
		{
			Util.InfoMsg("Bulk Delete Command not yet active");
		}

		private void jumpBut_Click(object sender, RoutedEventArgs e)
		{
			string uniqueId = null;
			// Handles both clickable kinds by runtime type name, since each stores the target
			// UniqueId in its Tag.
			if (sender.GetType().Name == "Button")
			{
				var button = sender as Button;
				if (button != null) uniqueId = button.Tag.ToString();
			}
			else if (sender.GetType().Name == "TextBlock")
			{
				var tblock = sender as TextBlock;
				if (tblock != null)
				{
					uniqueId = tblock.Tag.ToString();
				}
			}

			// A sender of any other type leaves uniqueId null, and nothing happens.
			if (uniqueId == null) return;
			var element = App._uiapp.ActiveUIDocument.Document.GetElement(uniqueId);
			
			// The element found by UniqueId may be a view or a sheet, and it becomes the active
			// view.
			App._uiapp.ActiveUIDocument.ActiveView = element as Autodesk.Revit.DB.View;

			// Revit's main window is brought to the foreground so the newly opened view is not
			// hidden behind this report.
			Win32.Functions.SetForegroundWindow(App.GetRevitWindorPtr());
		}
	}
}
