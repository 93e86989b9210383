/*
 * Shows a report's parameters, filters and trees as two-column rows of caption and editor, and
 * runs the report toolbar's plugins with this form as an argument. Draw builds one editor per
 * report item and keeps it in m_editors under that item object. getFirstRequiredNotChecked and
 * saveControlValues later look the same objects up to read what the user entered, so Draw must run
 * before either of them. Each toolbar tool carries a plugin call string in its Tag, and
 * ArgResolver hands the form itself to the plugin for the FORM argument.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Allabex.Reports;
using Infragistics.Win.UltraWinToolbars;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Форма параметров отчета: параметры, отборы и деревья отчета, панель инструментов отчета
    /// (кнопка формирования вызывает плагин PrintReport с этой формой)
    /// </summary>
    public class FormNewReport : Form
    {
        #region Поля

        /// <summary>
        /// Линк отчета (узла навигатора)
        /// </summary>
        public string gateLink;

        /// <summary>
        /// Линк пользователя
        /// </summary>
        public string user;

        /// <summary>
        /// Элементы управления отчета
        /// </summary>
        public ReportControls rc;

        /// <summary>
        /// Таблица группировок отчета (null - без группировок)
        /// </summary>
        public DataTable groupTable;

        /// <summary>
        /// Used both to parse stored date values and to write them back, always with the invariant
        /// culture, so a saved date reads back as the same day.
        /// </summary>
        private const string DATE_FORMAT = "dd.MM.yyyy";

        private UltraToolbarsManager utm;
        private UltraToolbarsDockArea Toolbars_Dock_Area_Top;
        private TableLayoutPanel m_panel;
        /// <summary>
        /// Maps each report item (common control, filter or tree) to the control that holds its
        /// value; for filters and trees this is the inner text box of the picker, not its panel.
        /// </summary>
        private readonly Dictionary<object, Control> m_editors = new Dictionary<object, Control>();

        #endregion

        public FormNewReport()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            utm = new UltraToolbarsManager();
            m_panel = new TableLayoutPanel();
            Toolbars_Dock_Area_Top = new UltraToolbarsDockArea();
            SuspendLayout();

            utm.DockWithinContainer = this;
            utm.Toolbars.AddRange(new UltraToolbar[] { new UltraToolbar("reportToolbar") });
            utm.ToolClick += utm_ToolClick;
            Toolbars_Dock_Area_Top.DockedPosition = DockedPosition.Top;
            Toolbars_Dock_Area_Top.ToolbarsManager = utm;

            m_panel.Dock = DockStyle.Fill;
            m_panel.AutoScroll = true;
            m_panel.ColumnCount = 2;
            m_panel.Padding = new Padding(6);
            m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            m_panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            ClientSize = new Size(460, 320);
            Controls.Add(m_panel);
            Controls.Add(Toolbars_Dock_Area_Top);
            KeyPreview = true;
            MinimizeBox = false;
            Name = "FormNewReport";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Отчет";
            KeyDown += FormNewReport_KeyDown;
            ResumeLayout(false);
        }

        #region Построение

        /// <summary>
        /// Строит панель инструментов отчета
        /// </summary>
        public void BuildToolbar(ToolBarManager manager)
        {
            manager.BuildToolBar(utm, 1);
        }

        /// <summary>
        /// Рисует параметры, отборы и деревья отчета с их текущими значениями
        /// </summary>
        public void Draw(ReportControls controls)
        {
            // Clears the panel and the map first, so calling Draw again replaces the rows instead
            // of adding to them.
            rc = controls;
            Text = controls.Title();
            m_panel.SuspendLayout();
            m_panel.Controls.Clear();
            m_editors.Clear();
            foreach (ReportCommonControl control in controls.CommonControls())
                AddRow(control.Title(), control, CreateEditor(control));
            foreach (ReportOtbor otbor in controls.Otbors())
                AddRow(otbor.Title(), otbor, CreatePicker(otbor.DictCode(), otbor.SelectedLinks, false));
            // A tree whose selected name equals its own name counts as having no node chosen and
            // shows an empty field; saveControlValues turns an empty field back into that same
            // state.
            foreach (ReportTree tree in controls.Trees())
                AddRow(tree.Name(), tree, CreatePicker(tree.DictCode(), tree.SelectedName == tree.Name() ? "" : tree.SelectedLink, true));
            m_panel.ResumeLayout(true);
        }

        private void AddRow(string title, object item, Control editor)
        {
            // Picker text boxes already sit in their own panel with the "..." button, so the panel
            // is what goes into the row; plain editors have no parent yet and are added directly.
            Control host = editor.Parent ?? editor;
            host.Dock = DockStyle.Fill;
            m_panel.Controls.Add(new Label { Text = title, AutoSize = true, Anchor = AnchorStyles.Left });
            m_panel.Controls.Add(host);
            // Uses the indexer, so an item drawn twice keeps only its last editor.
            m_editors[item] = editor;
        }

        /// <summary>
        /// Поле линков через запятую с кнопкой выбора записей справочника
        /// (для дерева - один линк узла)
        /// </summary>
        private static TextBox CreatePicker(string dictionaryCode, string links, bool single)
        {
            Panel host = new Panel { Height = 22 };
            TextBox text = new TextBox { Text = links, Dock = DockStyle.Fill };
            Button button = new Button { Text = "...", Width = 24, Dock = DockStyle.Right };
            // The dictionary opens with the current field text as its preselection; if loading
            // fails, the user cancels, or nothing comes back, the field stays as it was.
            button.Click += delegate
            {
                Dictionary dictionary = new Dictionary(dictionaryCode, text.Text.Trim());
                if (!dictionary.GetDictionaryWithProgress() || !dictionary.Show() || dictionary.SelectedLinks == null)
                    return;
                // For a tree only the first selected link is kept; for a filter all of them are
                // joined, for example links 12 and 15 give "12,15".
                text.Text = single ? dictionary.SelectedLinks[0] : string.Join(",", dictionary.SelectedLinks);
            };
            host.Controls.Add(text);
            host.Controls.Add(button);
            return text;
        }

        private static Control CreateEditor(ReportCommonControl control)
        {
            // The item source is a comma-separated list, so "A,B,C" gives three combo items or
            // three radio buttons; the control type is compared in lower case, and any unknown
            // type gets a plain text box.
            string[] source = control.Source().Split(',');
            switch (control.ControlType().ToLower())
            {
                case "combobox":
                    ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    combo.Items.AddRange(source);
                    // A stored value that is not in the list leaves the combo box with nothing
                    // selected.
                    combo.SelectedItem = control.Value;
                    return combo;
                case "optiongroup":
                    FlowLayoutPanel group = new FlowLayoutPanel { AutoSize = true };
                    foreach (string item in source)
                        group.Controls.Add(new RadioButton { Text = item, AutoSize = true, Checked = item == control.Value });
                    return group;
                case "checkbox":
                    return new CheckBox { Checked = control.Value == ReportCommonControl.CHECKED };
                case "datebox":
                    DateTimePicker picker = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = DATE_FORMAT };
                    DateTime date;
                    picker.ShowCheckBox = true;
                    // The checkbox of the date picker is ticked only when the stored value parses
                    // exactly as day.month.year; an empty or different value leaves it unticked,
                    // and such a date is saved back as an empty string.
                    picker.Checked = DateTime.TryParseExact(control.Value, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                    if (picker.Checked)
                        picker.Value = date;
                    return picker;
                default:
                    return new TextBox { Text = control.Value };
            }
        }

        #endregion

        #region Значения

        /// <summary>
        /// Название первого обязательного отбора без выбранных элементов ("" - все выбраны)
        /// </summary>
        public string getFirstRequiredNotChecked()
        {
            foreach (ReportOtbor otbor in rc.Otbors())
            {
                // Filters are checked in report order, so the title of the first required filter
                // with an empty or blank field is returned.
                if (otbor.Required() && Misc.IsStringEmpty(m_editors[otbor].Text.Trim()))
                    return otbor.Title();
            }
            return "";
        }

        /// <summary>
        /// Переносит введенные значения в элементы управления отчета
        /// </summary>
        public void saveControlValues()
        {
            foreach (ReportCommonControl control in rc.CommonControls())
            {
                Control editor = m_editors[control];
                // The editor's type decides how its value is read, mirroring the types
                // CreateEditor makes.
                if (editor is CheckBox)
                    control.Value = ((CheckBox)editor).Checked ? ReportCommonControl.CHECKED : ReportCommonControl.UNCHECKED;
                else if (editor is DateTimePicker)
                    control.Value = ((DateTimePicker)editor).Checked ? ((DateTimePicker)editor).Value.ToString(DATE_FORMAT, CultureInfo.InvariantCulture) : "";
                else if (editor is FlowLayoutPanel)
                {
                    // Starts from an empty value, so an option group with no button checked saves
                    // an empty string.
                    control.Value = "";
                    foreach (RadioButton button in editor.Controls)
                        if (button.Checked)
                            control.Value = button.Text;
                }
                else
                    control.Value = editor.Text;
            }
            foreach (ReportOtbor otbor in rc.Otbors())
                otbor.SelectedLinks = m_editors[otbor].Text.Trim();
            foreach (ReportTree tree in rc.Trees())
            {
                tree.SelectedLink = m_editors[tree].Text.Trim();
                // An empty link puts the tree back to its own name, the state Draw shows as an
                // empty field.
                tree.SelectedName = tree.SelectedLink == "" ? tree.Name() : tree.SelectedLink;
            }
        }

        #endregion

        #region Обработчики событий

        /// <summary>
        /// Вызывает плагин нажатой кнопки панели инструментов
        /// </summary>
        private void utm_ToolClick(object sender, ToolClickEventArgs e)
        {
            // The tool's Tag holds the plugin call string; a tool with no call string only writes
            // a debug line and does nothing else.
            object callString = utm.Tools[e.Tool.Key].Tag;
            if (Misc.IsStringEmpty(callString))
            {
                ClientLogger.Debug("Не вызываем плагин, строка вызова плагина пуста.");
                return;
            }
            Utils.ExecutePlugin(callString.ToString(), ArgResolver, e.Tool.Key);
        }

        /// <summary>
        /// Параметры плагинов формы: FORM - сама форма
        /// </summary>
        private object ArgResolver(string arg, string pressedToolKey, string[] args)
        {
            // Every argument other than FORM resolves to null.
            return arg == "FORM" ? this : null;
        }

        private void FormNewReport_KeyDown(object sender, KeyEventArgs e)
        {
            // Works for keys pressed in any child editor because KeyPreview lets the form see them
            // first.
            if (e.KeyCode == Keys.Escape)
                Close();
        }

        #endregion
    }
}
