/*
 * Shows a ParametersList in a grid where each shown parameter gets a row with a name box, a value
 * editor chosen by its type, a remove button and a visibility toggle, plus a bar for adding new
 * parameters. Adding and removing go through the list itself and then raise Changed; renames,
 * value edits and visibility flips only raise Changed with the old and new values, leaving the
 * change to the event's handlers. Invalid input is marked by a red background and a tooltip until
 * the user clicks, types or moves focus away. Assigning Source rebuilds the rows and refreshes the
 * name suggestions gathered from the current map.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using Welralix.Cayra.Model.Parameters;
using System.Windows.Controls.Primitives;
using System;
using Welralix.Cayra.Model;
using static Welralix.Cayra.Model.MapData;
using Welralix.Cayra.Layout;

using DatePicker=Welralix.Cayra.Controls.DateControls.DatePicker;

namespace Welralix.Cayra.Controls
{
    public partial class PropertyGrid : UserControl
    {
        /// <summary>
        /// Placeholder text that ResetNewParam puts in the new-parameter name box.
        /// </summary>
        private const string newParamName = "New name";
        public static readonly string HLink = "HLink";
        public static readonly string Weight = "Weight";
        /// <summary>
        /// The edited list, distinct from the PList grid that shows it. It stays null until Source
        /// is first assigned, and the add and remove handlers use it.
        /// </summary>
        private ParametersList pList;
        /// <summary>
        /// Parameters that are always offered first in the new-name suggestions, whether or not any
        /// node uses them; the constructor adds HLink as Text.
        /// </summary>
        private readonly List<IParam> systemParams;
        /// <summary>
        /// Position and layout parameter names that never get a row and are never suggested as new
        /// names.
        /// </summary>
        private readonly List<string> hiddenParams = new List<string> { FixedLayoutItem.posParamX, FixedLayoutItem.posParamY, LayoutPanel.LayoutParamName, LayoutPanel.OffsetParamName };

        /// <summary>
        /// Controls currently highlighted by ErrorSignal. The first entry also carries the tooltip
        /// and the handlers that end the signal.
        /// </summary>
        private List<Control> signaledControls = new List<Control>();
        /// <summary>
        /// One shared brush instance, so NewParamNameGotFocus can tell a highlighted box by
        /// comparing references.
        /// </summary>
        private Brush signalBrush = new SolidColorBrush(Color.FromRgb(250, 70, 70));
        private ParamsListChanged changed;

        /// <summary>
        /// Explicit accessors over the private delegate, which OnChange checks for null before
        /// invoking.
        /// </summary>
        public event ParamsListChanged Changed
        {
            add { changed += value; }
            remove { changed -= value; }
        }

        public ParametersList Source
        {
            get { return pList; }
            // Order matters: the old rows and any error highlight go before the new list is
            // stored, and the name suggestions are rebuilt only after pList holds the new list,
            // because they exclude names it already contains.
            set
            {
                // Null becomes an empty list so the rest of the control can enumerate pList
                // without checks.
                if (value == null) value = new ParametersList();
                ClearGrid(PList);
                RemoveErrorSignal();
                pList = value;
                ShowParamsList();
                UpdateExistingParams();
            }
        }

        public PropertyGrid()
        {
            InitializeComponent();

            // The six types are added in a fixed order, so index 0, which ResetNewParam selects,
            // is always Text.
            NewParamType.Items.Clear();
            AddParamTypeItem(NewParamType, ParamType.Text);
            AddParamTypeItem(NewParamType, ParamType.Int);
            AddParamTypeItem(NewParamType, ParamType.Bool);
            AddParamTypeItem(NewParamType, ParamType.Date);
            AddParamTypeItem(NewParamType, ParamType.Double);
            AddParamTypeItem(NewParamType, ParamType.ItemLink);
            ResetNewParam();

            systemParams = new List<IParam>();
            systemParams.Add(ParametersList.CreateParameter(HLink, ParamType.Text));
        }

        /// <summary>
        /// Content shows the type's name, and DataContext keeps the enum value that AddParam reads
        /// back. NewParamNameChanged finds items by matching Content against Type.ToString().
        /// </summary>
        private static void AddParamTypeItem(ComboBox comboBox, ParamType paramType)
        {
            var item = new ComboBoxItem();
            item.Content = paramType.ToString();
            item.DataContext = paramType;
            comboBox.Items.Add(item);
        }

        /// <summary>
        /// Fills the new-name drop-down with the system parameters followed by each name/type pair
        /// found on the nodes the current map returns for a null filter. A pair is skipped if
        /// either list's Contains already reports it or if its name is hidden.
        /// </summary>
        private void UpdateExistingParams()
        {
            List<IParam> paramList = new List<IParam>();
            paramList.AddRange(systemParams);
            
            foreach (NodesRow node in MapManager.CurrentMap.GetResultSetByFilter(null).Nodes)
            {
                foreach (IParam param in node.NodeParamList)
                {
                    // Creates a fresh parameter from only the name and type, so the suggestion
                    // carries no node's value.
                    var existParam = ParametersList.CreateParameter(param.Name, param.Type);
                    bool accept = !(paramList.Contains(existParam) || pList.Contains(existParam) || hiddenParams.Contains(param.Name));
                    if (accept) paramList.Add(existParam);
                }
            }

            NewParamName.ItemsSource = paramList;
        }

        /// <summary>
        /// Hidden names are skipped before a row is inserted, so row indexes stay contiguous over
        /// the shown parameters only. Columns are 0 name, 1 value editor, 2 remove button and 3
        /// visibility toggle.
        /// </summary>
        private void ShowParamsList()
        {
            foreach (IParam param in pList)
            {
                if (hiddenParams.Contains(param.Name)) continue;
                int row = InsertRowToEnd(PList);
                InitParamName(row, 0, param);
                InitParamEdit(row, 1, param);
                InitParamRemoveBtn(row, 2, param);
                InitParamVisible(row, 3, param);
            }
        }

        private static void AddItemToGrid(UIElement item, Grid grid, int row, int column)
        {
            Grid.SetRow(item, row);
            Grid.SetColumn(item, column);
            grid.Children.Add(item);
        }

        /// <summary>
        /// Removes both the row definitions and the child controls, so InsertRowToEnd starts again
        /// at row 0.
        /// </summary>
        private static void ClearGrid(Grid grid)
        {
            grid.RowDefinitions.Clear();
            grid.Children.Clear();
        }

        /// <summary>
        /// Inserting at index Count appends. For example, a grid with 3 rows gets a new row at
        /// index 3, and 3 is returned.
        /// </summary>
        private static int InsertRowToEnd(Grid grid)
        {
            int row = grid.RowDefinitions.Count;
            var rdef = new RowDefinition();
            grid.RowDefinitions.Insert(row, rdef);
            return row;
        }

        private void InitParamVisible(int row, int column, IParam param)
        {
            // The toggle starts from param.Visible. Every row control stores its parameter in
            // DataContext, which is how the handlers find it.
            var btn = new ToggleButton();
            btn.IsChecked = param.Visible;
            btn.DataContext = param;
            btn.Click += ParamVisibleChanged;
            btn.Template = Resources["VisibleBtnTemplate"] as ControlTemplate;
            AddItemToGrid(btn, PList, row, column);
        }

        /// <summary>
        /// Reports the current Visible value as old and its negation as new; param.Visible itself
        /// is not changed here.
        /// </summary>
        private void ParamVisibleChanged(object sender, RoutedEventArgs e)
        {
            var btn = sender as FrameworkElement;
            if (btn == null || !(btn.DataContext is IParam)) return;
            IParam param = (IParam)btn.DataContext;
            OnChange(ListChange.Changed, param, ParamProperty.Visibile, param.Visible, !param.Visible);
        }

        private void InitParamName(int row, int column, IParam param)
        {
            var nameBox = new TextBox();
            nameBox.Text = param.Name;
            nameBox.DataContext = param;
            nameBox.LostFocus += ParamNameLostFocus;
            nameBox.KeyUp += ParamNameKeyUp;
            AddItemToGrid(nameBox, PList, row, column);
        }


        private void ParamNameLostFocus(object sender, RoutedEventArgs e)
        {
            ChangeParamName(sender as TextBox);
        }

        /// <summary>
        /// Return commits the name and moves focus to the diagram only if the rename was accepted;
        /// on a clash, focus stays on the highlighted box. Escape restores the parameter's current
        /// name.
        /// </summary>
        private void ParamNameKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (ChangeParamName(sender as TextBox)) WindowMain.MainWindow.FocusOnDiagram();
            }
            else if (e.Key == Key.Escape)
            {
                DiscardParamNameChanges(sender as TextBox);
                WindowMain.MainWindow.FocusOnDiagram();
            }
        }

        private static void DiscardParamNameChanges(TextBox textBox)
        {
            if (textBox == null || !(textBox.DataContext is IParam)) return;
            textBox.Text = ((IParam)textBox.DataContext).Name;
        }

        /// <summary>
        /// Trims the text and then raises a rename only for a non-empty name that differs from the
        /// current one and passes CheckParameterName. Empty or unchanged text returns true without
        /// raising anything. Only a name clash returns false.
        /// </summary>
        private bool ChangeParamName(TextBox textBox)
        {
            if (textBox != null && textBox.DataContext is IParam)
            {
                textBox.Text = textBox.Text.Trim();
                IParam param = (IParam)textBox.DataContext;
                if (textBox.Text != string.Empty && textBox.Text != param.Name)
                {
                    if (CheckParameterName(textBox.Text, textBox))
                    {
                        OnChange(ListChange.Changed, param, ParamProperty.Name, param.Name, textBox.Text);
                    }
                    else return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The editor depends on the runtime class of the parameter: BooleanParam gets a check box,
        /// DateParam a date picker, and every other type a text box. DataContext is set afterwards
        /// on whichever editor was made.
        /// </summary>
        private void InitParamEdit(int row, int column, IParam param)
        {
            FrameworkElement editor;
            if (param is BooleanParam) editor = CreateCheckBox(param);
            else if (param is DateParam) editor = CreateDatePicker(param); 
            else editor = CreateTextBox(param);
            editor.DataContext = param;
            AddItemToGrid(editor, PList, row, column);
        }

        private TextBox CreateTextBox(IParam param)
        {
            var tbox = new TextBox();
            // The box starts from StringValue, while edits and discards compare against and
            // restore Value.ToString().
            tbox.Text = param.StringValue;
            tbox.LostFocus += TextParamLostFocus;
            tbox.KeyUp += TextParamKeyUp;
            return tbox;
        }

        private void TextParamLostFocus(object sender, RoutedEventArgs e)
        {
            ChangeTextParam(sender as TextBox);
        }

        private void TextParamKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ChangeTextParam(sender as TextBox);
                WindowMain.MainWindow.FocusOnDiagram();
            }
            else if (e.Key == Key.Escape)
            {
                DiscardTextParamChanges(sender as TextBox);
                WindowMain.MainWindow.FocusOnDiagram();
            }
        }

        private static void DiscardTextParamChanges(TextBox textBox)
        {
            if (textBox == null || !(textBox.DataContext is IParam)) return;
            textBox.Text = ((IParam)textBox.DataContext).Value.ToString();
        }

        /// <summary>
        /// Blank text and text equal to Value.ToString() after trimming raise nothing. Otherwise
        /// the new value is passed on as the trimmed string, without conversion to the parameter's
        /// type.
        /// </summary>
        private void ChangeTextParam(TextBox textBox)
        {
            if (textBox != null && textBox.DataContext is IParam)
            {
                textBox.Text = textBox.Text.Trim();
                IParam param = (IParam)textBox.DataContext;
                if (textBox.Text != string.Empty && textBox.Text != param.Value.ToString())
                {
                    OnChange(ListChange.Changed, param, ParamProperty.Value, param.Value, textBox.Text);
                }
            }
        }

        private CheckBox CreateCheckBox(IParam param)
        {
            var cbox = new CheckBox();
            // The unboxing cast requires Value to hold a bool and throws otherwise.
            cbox.IsChecked = (bool)param.Value;
            cbox.Click += BooleanParamChanged;
            return cbox;
        }

        /// <summary>
        /// The check box has already flipped when Click fires, so IsChecked is the new value and
        /// param.Value the old one.
        /// </summary>
        private void BooleanParamChanged(object sender, RoutedEventArgs e)
        {
            var cbox = sender as CheckBox;
            if (cbox == null || !(cbox.DataContext is IParam)) return;
            IParam param = (IParam)cbox.DataContext;
            OnChange(ListChange.Changed, param, ParamProperty.Value, param.Value, cbox.IsChecked);
        }

        private DatePicker CreateDatePicker(IParam param)
        {
            DatePicker datePicker = new DatePicker();
            // The unboxing cast requires Value to hold a DateTime.
            datePicker.Value = (DateTime)param.Value;
            datePicker.KeyUp += DateParamKeyUp;
            datePicker.DropDownClosed += DateParamDropDownClosed;
            datePicker.InvalidEntry += DateParamInvalidEntry;
            return datePicker;
        }

        /// <summary>
        /// Closing the drop-down reports the picker's value as text, and the old value as the
        /// stored object.
        /// </summary>
        private void DateParamDropDownClosed(object sender, RoutedEventArgs e)
        {
            var datePicker = sender as DatePicker;
            if (datePicker == null || !(datePicker.DataContext is IParam)) return;
            IParam param = (IParam)datePicker.DataContext;
            OnChange(ListChange.Changed, param, ParamProperty.Value, param.Value, datePicker.Value.ToString());
        }

        /// <summary>
        /// An entry the picker rejects is replaced by the parameter's stored date.
        /// </summary>
        private void DateParamInvalidEntry(object sender, Controls.DateControls.InvalidEntryEventArgs e)
        {
            DiscardDateParamChanges(sender as DatePicker);
        }

        private void DateParamKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DiscardDateParamChanges(sender as DatePicker);
                WindowMain.MainWindow.FocusOnDiagram();
            }
        }

        private static void DiscardDateParamChanges(DatePicker datePicker)
        {
            if (datePicker == null || !(datePicker.DataContext is IParam)) return;
            datePicker.Value = (DateTime)((IParam)datePicker.DataContext).Value;
        }

        private void InitParamRemoveBtn(int row, int column, IParam param)
        {
            var btn = new Button();
            btn.Click += RemoveParamClick;
            btn.DataContext = param;
            btn.Template = Resources["RemoveBtnTemplate"] as ControlTemplate;
            AddItemToGrid(btn, PList, row, column);
        }

        /// <summary>
        /// The parameter is taken out of pList here, and Removed is raised only when
        /// RemoveParameter reports success; the grid rows are not rebuilt by this handler.
        /// </summary>
        private void RemoveParamClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || !(btn.DataContext is IParam)) return;
            IParam param = (IParam)btn.DataContext;
            if (pList.RemoveParameter(param))
                OnChange(ListChange.Removed, param);
        }

        /// <summary>
        /// Clears the placeholder when the box gains focus, unless the box is highlighted as an
        /// error, so a rejected name stays available for editing.
        /// </summary>
        private void NewParamNameGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is Control && ((Control)sender).Background != signalBrush)
                NewParamName.Text = "";
        }

        /// <summary>
        /// Picking an existing parameter from the suggestions also selects its type. For example,
        /// choosing an Int parameter selects the item whose Content is "Int".
        /// </summary>
        private void NewParamNameChanged(object sender, SelectionChangedEventArgs e)
        {
            var nameBox = sender as ComboBox;

            if (nameBox != null && nameBox.SelectedIndex >= 0 && nameBox.SelectedItem is IParam)
                foreach (object item in NewParamType.Items)
                    if (((ComboBoxItem)item).Content.ToString() == ((IParam)nameBox.SelectedItem).Type.ToString())
                        NewParamType.SelectedItem = item;
        }

        private void NewParamNameKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if(AddParam())  WindowMain.MainWindow.FocusOnDiagram();
            }
            else if (e.Key == Key.Escape)
            {
                NewParamName.Text = "New param name";
                WindowMain.MainWindow.FocusOnDiagram();
            }

        }

        private void AddParamClick(object sender, EventArgs e)
        {
            AddParam();
        }

        /// <summary>
        /// Trims the name, validates it, and adds through pList. On success it raises Added and
        /// resets the bar. If validation fails or AddParameter returns null, it returns false and
        /// the typed text stays.
        /// </summary>
        private bool AddParam()
        {
            FrameworkElement typeItem = (FrameworkElement)NewParamType.SelectedItem;
            NewParamName.Text = NewParamName.Text.Trim();

            if (!CheckNewParameterData()) return false;

            IParam param = pList.AddParameter(NewParamName.Text, (ParamType)typeItem.DataContext);
            if (param != null)
            {
                OnChange(ListChange.Added, param);
                ResetNewParam();
                return true;
            }
            return false;
        }

        /// <summary>
        /// A clash with a shown row highlights that row's name box together with the edited control;
        /// a clash with a hidden parameter, which has no row, highlights the edited control alone.
        /// </summary>
        private bool CheckParameterName(string name, Control elem)
        {
            if (pList.GetParamByName(name) != null)
            {
                // Looks for a TextBox child whose text equals the name, so that its row can be
                // highlighted together with the edited control.
                foreach (FrameworkElement child in PList.Children)
                    if (child is TextBox && ((TextBox)child).Text == name)
                    {
                        ErrorSignal("Parameter with such name already exists", elem, child as Control);
                        return false;
                    }
                ErrorSignal("Parameter with such name already exists", elem);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: empty name, name clash, missing type,
        /// then HLink with a non-Text type. For example, "HLink" with Int selected highlights the
        /// type box.
        /// </summary>
        private bool CheckNewParameterData()
        {
            FrameworkElement typeItem = (FrameworkElement)NewParamType.SelectedItem;
            if (string.IsNullOrEmpty(NewParamName.Text))
            {
                ErrorSignal("Enter new parameter name", NewParamName);
                return false;
            }
            else if (!CheckParameterName(NewParamName.Text, NewParamName)) return false;
            else if (typeItem == null || !(typeItem.DataContext is ParamType))
            {
                ErrorSignal("Select new parameter type", NewParamType);
                return false;
            }
            else if (NewParamName.Text == HLink && (ParamType)typeItem.DataContext != ParamType.Text)
            {
                ErrorSignal("Hyperlink parameter must have a text type", NewParamType);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the tracked list with the given controls and paints them all. Only the first
        /// control gets the tooltip, the focus and the handlers that end the signal, and only when
        /// a tooltip text and at least one control are given.
        /// </summary>
        private void ErrorSignal(string tooltip, params Control[] controls)
        {
            signaledControls.Clear();
            signaledControls.AddRange(controls);
            foreach (Control control in controls) 
                control.Background = signalBrush;

            if (!string.IsNullOrEmpty(tooltip) && controls.Length > 0)
            {
                var tt = new ToolTip();
                tt.Content = tooltip;
                tt.IsOpen = true;
                tt.PlacementTarget = controls[0];
                tt.Placement = PlacementMode.Bottom;
                controls[0].ToolTip = tt;
                controls[0].Focus();

                controls[0].PreviewMouseDown += PropertyGrid_MouseDown;
                controls[0].KeyDown += ControlKeyDown;
                controls[0].LostFocus += ControlFocusChanged;
                controls[0].LostKeyboardFocus += ControlFocusChanged;
            }
        }

        /// <summary>
        /// A mouse press or key press on the highlighted control ends the signal but keeps the
        /// typed input so the user can correct it.
        /// </summary>
        void PropertyGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            RemoveErrorSignal(false);
        }

        void ControlKeyDown(object sender, KeyEventArgs e)
        {
            RemoveErrorSignal(false);
        }

        /// <summary>
        /// Losing focus ends the signal and also resets the new-parameter name and type.
        /// </summary>
        void ControlFocusChanged(object obj, RoutedEventArgs e)
        {
            RemoveErrorSignal();
        }

        private void RemoveErrorSignal()
        {
            RemoveErrorSignal(true);
        }

        /// <summary>
        /// Clears the background of every tracked control, closes and detaches the first one's
        /// tooltip, and unsubscribes the four handlers added by ErrorSignal. The list is not
        /// emptied, so a later call repaints the same controls.
        /// </summary>
        private void RemoveErrorSignal(bool resetValue)
        {
            foreach (Control control in signaledControls) control.Background = Brushes.Transparent;

            if(signaledControls.Count>0)
            {
                if (signaledControls[0].ToolTip is ToolTip) 
                    ((ToolTip)signaledControls[0].ToolTip).IsOpen = false;

                signaledControls[0].ToolTip = null;
                signaledControls[0].PreviewMouseDown -= PropertyGrid_MouseDown;
                signaledControls[0].KeyDown -= ControlKeyDown;
                signaledControls[0].LostFocus -= ControlFocusChanged;
                signaledControls[0].LostKeyboardFocus -= ControlFocusChanged;
            }
            if (resetValue) ResetNewParam();
        }

        private void ResetNewParam()
        {
            NewParamName.Text = newParamName;
            NewParamType.SelectedIndex = 0;
        }

        protected void OnChange(ListChange change, IParam param)
        {
            if (changed != null) changed(this, new ParamsListEventArgs(change, param));
        }

        /// <summary>
        /// Used for Changed events that carry a property and its old and new values. The shorter
        /// overload serves Added and Removed.
        /// </summary>
        protected void OnChange(ListChange change, IParam param, ParamProperty property, object oldValue, object newValue)
        {
            if (changed != null)
            {
                changed(this, new ParamsListEventArgs(change, param,
                    property, oldValue, newValue));
            }
        }

    }

    /// <summary>
    /// Event data for Changed. Which fields are set depends on the constructor used.
    /// </summary>
    public class ParamsListEventArgs : EventArgs
    {
        private ListChange change;
        public ListChange Change { get { return change; } }

        private IParam param;
        public IParam Param { get { return param; } }

        private object newValue;
        public object NewValue { get { return newValue; } }

        private object oldValue;
        public object OldValue { get { return oldValue; } }

        private ParamProperty property = ParamProperty.Null;
        public ParamProperty Property { get { return property; } }

        /// <summary>
        /// Leaves Property as ParamProperty.Null and both values null; used for Added and Removed.
        /// </summary>
        public ParamsListEventArgs(ListChange change, IParam param)
        {
            this.change = change;
            this.param = param;
        }
        public ParamsListEventArgs(ListChange change, IParam param,
            ParamProperty property, object oldValue, object newValue)
        {
            this.change = change;
            this.param = param;
            this.property = property;
            this.oldValue = oldValue;
            this.newValue = newValue;
        }
    }
}
