/*
 * Wraps an Infragistics UltraGrid as a form control that is configured from a DataRow, an
 * attribute dictionary and a set of column controls, and is bound to a DataTable. The constructor
 * creates the grid and queues AfterInit to run on the base Initialized event, where attributes are
 * parsed. Draw orders the table's columns by each column control's Order, binds the grid,
 * configures each grid column from its matching control, and then attaches the edit handlers. Cell
 * edits go through grid_AfterCellUpdate, which notifies the column controls and clears dependent
 * cells that a dictionary would fill. The Enter key walks through cells, calling dictionaries and
 * adding rows at the end. m_rowData and m_columns are shared by all of these steps, and DataSource
 * must be set before Draw or DataBind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using ColumnStyle = Infragistics.Win.UltraWinGrid.ColumnStyle;
using Infragistics.Win.UltraWinToolTip;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Grid control whose columns are described by the WGridColumn entries in Columns and whose
    /// data lives in DataSource, a DataTable changed in place by ordering, adding and removing
    /// rows.
    /// </summary>
    public class WGrid : ControlTemplate
    {
        /// <summary>
        /// Name of the row-identity column; Grid_OnAfterRowInsert gives each new row a negative
        /// value in it through FindMinimalLink.
        /// </summary>
        private const string LINK = "link";
        /// <summary>
        /// Pixel width that checkbox columns are fixed to, set as their minimum, maximum and actual
        /// width.
        /// </summary>
        private const int CheckColumnWidth = 25;

        /// <summary>
        /// When true, SetGridAppearence uses ResizeAllColumns and AdjustColumns sets no widths;
        /// when false, each column gets its own ColumnWidth or m_defaultColumnWidth.
        /// </summary>
        private bool m_autoFitColumns = true;
        /// <summary>
        /// Width for columns whose ColumnWidth is negative, used only when auto-fit is off; the
        /// DefaultColumnWidth attribute overrides it.
        /// </summary>
        private int m_defaultColumnWidth = 90;

        /// <summary>
        /// Raised with null event args after the grid reports deleted rows, through OnRowDeleted.
        /// </summary>
        public ControlHandler RowDeleted;

        public string CopyMethod
        {
            get { return m_copyMethod; }
        }

        /// <summary>
        /// Copy rule taken from the optional COPY_METHOD field, trimmed; it stays empty when the
        /// source table has no such column, and AddRow passes it to Utils.CopyRow.
        /// </summary>
        private readonly string m_copyMethod = "";

        /// <summary>
        /// Грид
        /// </summary>
        private readonly UltraGrid m_grid;
        public UltraGrid ThisGrid
        {
            get { return m_grid; }
        }

        /// <summary>
        /// Список колонок WGrid
        /// </summary>
        private readonly Dictionary<string, IControl> m_columns = new Dictionary<string, IControl>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Column controls keyed case-insensitively; the values are matched to grid column keys
        /// through their FieldData, and OrderColumns casts each value to WGridColumn, so every
        /// entry must be one.
        /// </summary>
        public Dictionary<string, IControl> Columns
        {
            get { return m_columns; }
        }

        /// <summary>
        /// Источник данных
        /// </summary>
        private DataTable m_rowData;
        /// <summary>
        /// Table the grid binds to; OrderColumns moves its columns in place, and AddRow and DelRow
        /// change its rows directly.
        /// </summary>
        public DataTable DataSource
        {
            get { return m_rowData; }
            set { m_rowData = value; }
        }

        /// <summary>
        /// Изменение размера грида по горизонтали
        /// </summary>
        private bool m_horizontalResizable;
        public bool HorizontalResizeable
        {
            get { return m_horizontalResizable; }
            set { m_horizontalResizable = value; }
        }

        /// <summary>
        /// Изменение размера грида по вертикали
        /// </summary>
        private bool m_verticalResizable;
        public bool VerticalResizeable
        {
            get { return m_verticalResizable; }
            set { m_verticalResizable = value; }
        }

        /// <summary>
        /// Только чтение
        /// </summary>
        public bool ReadOnly
        {
            // Reports read-only only when AllowUpdate is explicitly False; the delete and add-new
            // flags are not consulted, so SetGridAppearence turning AllowAddNew off does not make
            // this true.
            get
            {
                if (m_grid.DisplayLayout.Override.AllowUpdate != DefaultableBoolean.False)
                {
                    return false;
                }
                return true;
            }
            // true turns off deleting, adding and editing together; false returns all three to
            // Default rather than to True, which the getter reads as not read-only.
            set
            {
                //Флаг удаления
                m_grid.DisplayLayout.Override.AllowDelete = value ? DefaultableBoolean.False : DefaultableBoolean.Default;

                //Новые строки
                m_grid.DisplayLayout.Override.AllowAddNew = value ? AllowAddNew.No : AllowAddNew.Default;

                //Флаг редактирования
                m_grid.DisplayLayout.Override.AllowUpdate = value ? DefaultableBoolean.False : DefaultableBoolean.Default;
            }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public WGrid(DataRow dataRow)
            : base(dataRow)
        {
            m_grid = new UltraGrid();
            // The grid is also stored as the template's control, so ThisControl, used in
            // Grid_OnAfterBeginEdit and AfterInit, returns it.
            m_control = m_grid;
            // Reading the field only when the column exists avoids an exception for source tables
            // without COPY_METHOD.
            if (dataRow.Table.Columns.Contains("COPY_METHOD"))
            {
                m_copyMethod = dataRow["COPY_METHOD"].ToString().Trim();
            }

            // Attributes are read in AfterInit once the base raises Initialized, not in the
            // constructor.
            Initialized += AfterInit;
        }

        /// <summary>
        /// Orders and binds like Draw, but does not run AdjustColumns or attach the edit handlers,
        /// so column captions, visibility and styles are not reapplied.
        /// </summary>
        public void DataBind()
        {
            OrderColumns();

            m_grid.DataSource = m_rowData;
            m_grid.DataBind();
        }


        protected void AfterInit(object obj, EventArgs args)
        {
            // Auto-sizing is turned off so the size SetGridAppearence computes from Width and
            // Height is kept.
            ThisControl.AutoSize = false;
            if (AttributesDictionary.ContainsKey("VertResize"))
            {
                // Each flag value has quotes and spaces stripped from both ends and is compared to
                // "true" without case, so "\"True\"" turns the flag on and any other text turns it
                // off.
                m_verticalResizable = AttributesDictionary["VertResize"].TrimStart("\" ".ToCharArray()).TrimEnd("\" ".ToCharArray()).ToLower() == "true";
            }
            if (AttributesDictionary.ContainsKey("HorResize"))
            {
                m_horizontalResizable = AttributesDictionary["HorResize"].TrimStart("\" ".ToCharArray()).TrimEnd("\" ".ToCharArray()).ToLower() == "true";
            }
            if (AttributesDictionary.ContainsKey("ReadOnly"))
            {
                // Goes through the ReadOnly setter, so the grid's delete, add and update
                // permissions change at once.
                ReadOnly = AttributesDictionary["ReadOnly"].TrimStart("\" ".ToCharArray()).TrimEnd("\" ".ToCharArray()).ToLower() == "true";
            }
            if (AttributesDictionary.ContainsKey("AutoFitColumns"))
            {
                m_autoFitColumns = AttributesDictionary["AutoFitColumns"].TrimStart("\" ".ToCharArray()).TrimEnd("\" ".ToCharArray()).ToLower() == "true";
            }
            if (AttributesDictionary.ContainsKey("DefaultColumnWidth"))
            {
                // If the value is not a whole number, int.TryParse writes 0 into the field, so
                // "90px" gives a default width of 0 rather than keeping 90.
                int.TryParse(AttributesDictionary["DefaultColumnWidth"].TrimStart("\" ".ToCharArray()).TrimEnd("\" ".ToCharArray()).ToLower(), out m_defaultColumnWidth);
            }

            // CellChange is attached here once and not in SetHandlers, so SetHandlers(false)
            // leaves it connected.
            m_grid.CellChange += CellChanged;
        }

        private void CellChanged(object sender, CellEventArgs args)
        {
            // Reports the change for the whole grid, carrying only the edited row.
            OnChanged(this, new WGridEventArgs(args.Cell.Row));
        }

        /// <summary>
        /// Нарисавать
        /// </summary>
        public override void Draw(Control placeHolder)
        {
            // This overload always throws; the grid can only be drawn through the overload that
            // takes a tooltip manager.
            throw new Exception("grid exception");
        }

        /// <summary>
        /// Отрисовка контрола в родительском объекте
        /// </summary>
        /// <param name="placeHolder">Контрол в котором надо разместить подзадачу</param>
        /// <param name="uttmFormEdit">Объект предназнначенный для создания подсказок</param>
        public override void Draw(Control placeHolder, UltraToolTipManager uttmFormEdit)
        {
            // Columns are ordered before binding so the grid builds its columns in the table's new
            // order. AdjustColumns needs the band columns that binding creates, and the handlers
            // are attached only after that setup.
            base.Draw(placeHolder, uttmFormEdit);
            OrderColumns();

            m_grid.DataSource = m_rowData;
            m_grid.DataBind();
            AdjustColumns();
            SetHandlers(true);
        }

        /// <summary>
        /// Groups the column controls by Order, skipping negative values, and visits the groups in
        /// ascending order; inside a group, dictionary order is kept. Each control whose FieldData
        /// names a table column moves that column to the next ordinal. Example: A with Order 2, B
        /// with Order 0 and C with Order -1 give B ordinal 0 and A ordinal 1, while C keeps its
        /// place after them. A control with no matching column does not use up an index.
        /// </summary>
        private void OrderColumns()
        {
            SortedList<int, List<ControlTemplate>> columnsByOrder = new SortedList<int, List<ControlTemplate>>();
            foreach (WGridColumn control in m_columns.Values)
            {
                if (control.Order >= 0)
                {
                    if (columnsByOrder.ContainsKey(control.Order))
                    {
                        columnsByOrder[control.Order].Add(control);
                    }
                    else
                    {
                        List<ControlTemplate> controlTemplates = new List<ControlTemplate>();
                        controlTemplates.Add(control);
                        columnsByOrder.Add(control.Order, controlTemplates);
                    }
                }
            }

            int index = 0;
            foreach (KeyValuePair<int, List<ControlTemplate>> keyValue in columnsByOrder)
            {
                foreach (ControlTemplate fieldTemplate in keyValue.Value)
                {
                    DataColumn resultColumn = null;
                    foreach (DataColumn dataColumn in m_rowData.Columns)
                    {
                        if (fieldTemplate.FieldData.Equals(dataColumn.ColumnName,StringComparison.InvariantCultureIgnoreCase))
                        {
                            resultColumn = dataColumn;
                            break;
                        }
                    }
                    if (resultColumn != null)
                    {
                        // SetOrdinal shifts the other columns along, so columns placed earlier
                        // keep positions 0 to index-1.
                        resultColumn.SetOrdinal(index);
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Подогнать параметры колонок после загрузки данных
        /// </summary>
        public void AdjustColumns()
        {
            // Sets caption, visibility, width, editor style and read-only behaviour for every
            // band-0 column from the column control whose FieldData equals its key.
            if (m_grid == null)
            {
                return;
            }

            //Скрыть все колонки и установить параметры
            foreach (UltraGridColumn gc in m_grid.DisplayLayout.Bands[0].Columns)
            {
                string columnKey = gc.Key;

                //Скрываем колонуку
                gc.Hidden = true;

                //Код сделать только для ввода сквозь выбор
                if (columnKey.Equals("code", StringComparison.InvariantCultureIgnoreCase))
                {
                    gc.CellClickAction = CellClickAction.RowSelect;
                }
                // All controls are scanned; if two share a FieldData, the later one's settings
                // win.
                foreach (ControlTemplate gridColumn in m_columns.Values)
                {
                    //Устанавливаем параметры колонок как в конфиге
                    if (gridColumn.FieldData.Equals(columnKey, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var ctrl = gridColumn as WGridColumn;
                        gc.Header.Caption = gridColumn.Title;
                        gc.Hidden = !gridColumn.Enabled;

                        // The control's ObjCode is kept in Tag so GetColumnsList can find this
                        // column by ObjCode as well as by key.
                        gc.Tag = gridColumn.ObjCode;
                        gc.MaxLength = ctrl.MaxLength;

                        // Works both ways: a read-only control makes the column row-select, and a
                        // column already row-select (such as code) makes its control read-only.
                        if (ctrl.ReadOnly || gc.CellClickAction == CellClickAction.RowSelect)
                        {
                            gc.CellClickAction = CellClickAction.RowSelect;
                            ctrl.ReadOnly = true;
                        }

                        if (!m_autoFitColumns)
                        {
                            if (ctrl.ColumnWidth >= 0)
                            {
                                gc.Width = ctrl.ColumnWidth;
                            }
                            else
                            {
                                gc.Width = m_defaultColumnWidth;
                            }
                        }

                        // Text is left-aligned by default; the money style below switches to
                        // right.
                        gc.CellAppearance.TextHAlign = HAlign.Left;

                        // AspType selects the editor; any other value keeps the grid's default
                        // style.
                        switch (gridColumn.AspType)
                        {
                            case "gc_textbox":
                                gc.Style = ColumnStyle.Edit;
                                break;
                            case "gc_combobox":
                                gc.Style = ColumnStyle.DropDownList;
                                // Drop-down columns get their list and default value from the
                                // column's dictionary settings.
                                FillComboValues(gridColumn, gc);
                                break;
                            case "gc_datetime":
                                gc.Style = ColumnStyle.Date;
                                break;
                            case "gc_checkbox":
                                gc.Style = ColumnStyle.CheckBox;
                                gc.CellDisplayStyle = CellDisplayStyle.FullEditorDisplay;
                                // When the current minimum is above 25, it is lowered first so the
                                // minimum never goes above the maximum between the two
                                // assignments; otherwise the maximum is set first. Both end at 25,
                                // which fixes the width.
                                if (CheckColumnWidth < gc.MinWidth)
                                {
                                    gc.MinWidth = CheckColumnWidth;
                                    gc.MaxWidth = CheckColumnWidth;
                                }
                                else
                                {
                                    gc.MaxWidth = CheckColumnWidth;
                                    gc.MinWidth = CheckColumnWidth;
                                }
                                gc.Width = CheckColumnWidth;
                                break;
                            // Money columns show numbers in the current culture's "n" format and
                            // take input through a mask that allows a minus sign, up to twelve
                            // grouped integer digits and two decimals, with Raw mode leaving mask
                            // literals out of the value.
                            case "gc_moneybox":
                                gc.Style = ColumnStyle.Double;
                                gc.FormatInfo = NumberFormatInfo.CurrentInfo;
                                gc.Format = "n";
                                gc.MaskInput = "-nnn,nnn,nnn,nnn.nn";
                                gc.MaskDataMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.Raw;
                                gc.MaskDisplayMode = Infragistics.Win.UltraWinMaskedEdit.MaskMode.Raw;
                                gc.CellAppearance.TextHAlign = HAlign.Right;
                                break;
                        }
                    }
                }
            }
        }

        #region Events
        /// <summary>
        /// true attaches and false detaches the edit handlers; C# events keep one subscription per
        /// call, so calls need to alternate to avoid duplicate handling.
        /// </summary>
        protected override void SetHandlers(bool state)
        {
            if (state)
            {
                m_grid.DoubleClickCell += grid_DoubleClickCell;
                m_grid.AfterRowInsert += Grid_OnAfterRowInsert;
                m_grid.BeforeRowsDeleted += Grid_OnBeforeRowsDeleted;
                m_grid.AfterRowsDeleted += Grid_OnAfterRowsDeleted;
                m_grid.AfterCellUpdate += grid_AfterCellUpdate;
                m_grid.KeyPress += grid_KeyPress;
                m_grid.AfterEnterEditMode += Grid_OnAfterBeginEdit;
            }
            else
            {
                m_grid.DoubleClickCell -= grid_DoubleClickCell;
                m_grid.AfterRowInsert -= Grid_OnAfterRowInsert;
                m_grid.BeforeRowsDeleted -= Grid_OnBeforeRowsDeleted;
                m_grid.AfterRowsDeleted -= Grid_OnAfterRowsDeleted;
                m_grid.AfterCellUpdate -= grid_AfterCellUpdate;
                m_grid.KeyPress -= grid_KeyPress;
                m_grid.AfterEnterEditMode -= Grid_OnAfterBeginEdit;
            }
        }


        /// <summary>
        /// Turns a committed cell edit into change notifications: hidden columns notify their
        /// document control or the grid, and visible columns are length-trimmed and then notify
        /// their control. Visible columns with a dictionary may first have their dependent cells
        /// cleared.
        /// </summary>
        private void grid_AfterCellUpdate(object sender, CellEventArgs e)
        {
            var col = e.Cell.Column;
            var row = e.Cell.Row;

            // Checkbox and drop-down columns get no notification here; the grid-level CellChange
            // handler still reports them.
            if (col.Style == ColumnStyle.CheckBox || col.Style == ColumnStyle.DropDownList)
            {
                return;
            }

            if (col.Hidden)
            {
                //Для скрытых колонок, например "link"
                var colCtrl = DocumentControls.GetControl(Alias, col.Key) as WGridColumn;
                if (colCtrl != null)
                {
                    colCtrl.OnChanged(colCtrl, new WGridEventArgs(e.Cell.Row));
                }
                else
                {
                    // With no such control, the grid itself reports the change with the column
                    // key, so listeners can tell which hidden field changed.
                    OnChanged(this, new WGridEventArgs(e.Cell.Row, col.Key));
                }
            }
            else
            {
                var column = GetColumnControl(col);
                if (column == null)
                {
                    MessageBox.Show("Не найден код колонки таблицы.", @"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                int maxLength = column.MaxLength;
                // Text longer than the control's MaxLength is cut back: with MaxLength 5,
                // "abcdefg" is stored as "abcde"; zero or negative MaxLength means no limit.
                if (maxLength > 0 && !Misc.IsStringEmpty(e.Cell.Text) && e.Cell.Text.Length > maxLength)
                {
                    e.Cell.Row.Cells[col].Value = e.Cell.Text.Substring(0, maxLength);
                }
                //Для колонок без справочников:
                if (String.IsNullOrEmpty(column.DictionaryCode))
                {
                    column.OnChanged(column, new WGridEventArgs(e.Cell.Row));
                    return;
                }
                //С справочниками:
                //Пустое значение недопустимо заполнить связанные поля
                if (Misc.IsStringEmpty(e.Cell.Text))
                {
                    // Clearing a dictionary-backed cell also clears the cells in the control's
                    // DictionaryColumnList, so values filled from an earlier choice do not remain.
                    ResetCells(column, row);
                    column.OnChanged(column, new WGridEventArgs(e.Cell.Row));
                }
                else
                {
                    //Выполняем калькуляцию только если еще нет данных
                    if (column.CalculationObject != null && column.CalculationObject.LastCalculated == e.Cell.Text)
                    {
                        return;
                    }
                    // LostedFocus works on the grid's active cell, not on e.Cell, and returns
                    // false when the configured lost-focus method rejects the text or the grid is
                    // read-only; in those cases dependent cells are cleared before notifying.
                    if (!LostedFocus(m_grid))
                    {
                        ResetCells(column, row);
                    }
                    column.OnChanged(column, new WGridEventArgs(e.Cell.Row));
                }
            }
        }


        /// <summary>
        /// Double-click opens the dictionary with no filter text; drop-down columns are skipped
        /// since they carry their own value list.
        /// </summary>
        private void grid_DoubleClickCell(object sender, DoubleClickCellEventArgs e)
        {
            if (e.Cell.Column.Style != ColumnStyle.DropDownList)
            {
                CallDict(sender as UltraGrid, false);
            }
        }

        private void Grid_OnAfterRowInsert(object sender, RowEventArgs e)
        {
            // The new row gets a link below every negative link in the table, keeping new rows
            // distinct from stored ones; see FindMinimalLink for the numbers.
            int minimalLink = FindMinimalLink(m_rowData);
            e.Row.Cells[LINK].Value = minimalLink;
            e.Row.Update();
            m_grid.EndUpdate();
        }

        private void Grid_OnBeforeRowsDeleted(object sender, BeforeRowsDeletedEventArgs e)
        {
            // Turns off the grid's built-in confirmation before deleting rows.
            e.DisplayPromptMsg = false;
            m_grid.EndUpdate();
        }

        /// <summary>
        /// When editing starts on a cell holding decimal zero, the first '0' character is selected
        /// so typing replaces it. Any exception here, including one from a null ActiveCell, is
        /// logged and not rethrown.
        /// </summary>
        private void Grid_OnAfterBeginEdit(object sender, EventArgs e)
        {
            try
            {
                var grid = ThisControl as UltraGrid;
                if (grid == null)
                {
                    return;
                }
                if (!(grid.ActiveCell.Value is decimal))
                {
                    return;
                }
                decimal val = (decimal)grid.ActiveCell.Value;
                if (val != 0)
                {
                    return;
                }
                grid.ActiveCell.SelStart = grid.ActiveCell.Text.IndexOf('0');
                grid.ActiveCell.SelLength = 1;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Не удалось выделить символ 0 при активации ячейки", ex);
            }
        }

        /// <summary>
        /// Passes grid deletions on to RowDeleted subscribers.
        /// </summary>
        private void Grid_OnAfterRowsDeleted(object sender, EventArgs e)
        {
            OnRowDeleted();
        }

        /// <summary>
        /// Enter on a cell that can be edited but is not yet being edited starts editing. A second
        /// Enter runs the column's dictionary with the cell text as filter, moving on only if
        /// CallDict succeeds, or moves straight to the next cell when the column has no dictionary.
        /// </summary>
        private void grid_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar != '\r')
            {
                return;
            }
            var grid = sender as UltraGrid;
            if (grid == null || grid.ActiveCell == null)
            {
                return;
            }

            if (grid.ActiveCell != null && grid.ActiveCell.CanEnterEditMode && !grid.ActiveCell.IsInEditMode)
            {
                grid.PerformAction(UltraGridAction.EnterEditMode);
            }
            else
            {
                // If no control matches the column, HasDictionary shows an error and returns
                // false, and the cursor still moves on.
                var ctrl = GetColumnControl(grid.ActiveCell.Column);
                if (HasDictionary(ctrl))
                {
                    if (CallDict(grid, true))
                    {
                        ActivateNextCell(grid);
                    }
                }
                else
                {
                    ActivateNextCell(grid);
                }
            }
        }

        #endregion Events

        #region UTIL Functions

        /// <summary>
        /// Returns the first column control whose FieldData matches the grid column key, or null
        /// when none matches or the match is not a WGridColumn.
        /// </summary>
        private WGridColumn GetColumnControl(IKeyedSubObject gridColumn)
        {
            IControl column = null;
            foreach (IControl control in m_columns.Values)
            {
                if (Misc.IsStringsEqual(gridColumn.Key, control.FieldData))
                {
                    column = control;
                    break;
                }
            }
            return column as WGridColumn;
        }

        /// <summary>
        /// Устанавливает размер и выставляет некоторые параметры грида
        /// </summary>
        public void SetGridAppearence(Rectangle bounds)
        {
            try
            {
                // A preset that fails to load is only logged, and sizing goes on with the grid's
                // current look.
                m_grid.ApplyPresetFromXml(String.Format(@"{0}\presets\wgrid.xml", Application.StartupPath));
            }
            catch(Exception ex)
            {
                ClientLogger.Error(@"Не удалось загрузит пресет для WGrid", ex);
            }

            int width;
            string widthStr = AttributesDictionary["Width"];
            if (widthStr.IndexOf('%') < 0)
                width = Convert.ToInt32(widthStr);
            else
                width = Convert.ToInt32(widthStr.Trim('%')) * bounds.Width / 100;

            int height;
            string heightStr = AttributesDictionary["Height"];
            if (heightStr.IndexOf('%') < 0)
                height = Convert.ToInt32(heightStr);
            else
                height = Convert.ToInt32(heightStr.Trim('%')) * bounds.Height / 100;

            m_grid.Size = new Size(width, height);
            m_grid.Dock = DockStyle.None;
            if (m_autoFitColumns)
            {
                m_grid.DisplayLayout.AutoFitStyle = AutoFitStyle.ResizeAllColumns;
            }
            else
            {
                m_grid.DisplayLayout.AutoFitStyle = AutoFitStyle.None;
            }
            // The grid's own add-new row is turned off whatever ReadOnly says; rows are added
            // through AddRow instead.
            m_grid.DisplayLayout.Override.AllowAddNew = AllowAddNew.No;
        }

        /// <summary>
        /// Сброс list-box колонок 
        /// если не найдена выбранная строка в словаре
        /// </summary>
        private void ResetCells(IControl calledColumn, UltraGridRow calledRow)
        {
            var columns = GetColumnsList(calledColumn);
            m_grid.AfterCellUpdate -= grid_AfterCellUpdate;
            foreach (UltraGridColumn column in columns)
            {
                calledRow.Cells[column].Value = DBNull.Value;
            }
            m_grid.AfterCellUpdate += grid_AfterCellUpdate;
        }

        /// <summary>
        /// Заполняем колонку данными
        /// </summary>
        private static void FillComboValues(IControl control, UltraGridColumn ultraGridColumn)
        {
            if (Misc.IsStringEmpty(control.DictionaryCode))
            {
                return;
            }
            ValueList valueList = new ValueList();
            if (control.DictionaryCode.Contains("@"))
            {
                //Фиксированные значения
                var valuesList = control.DictionaryCode.Split('@');
                foreach (var pair in valuesList)
                {
                    var values = pair.Split('#');
                    valueList.ValueListItems.Add(values[1], values[0]);
                }
            }
            else
            {
                //Динамические значения
                var dictionary = new Dictionary(control.DictionaryCode);
                if (!dictionary.GetDictionary())
                {
                    ClientLogger.Error(String.Format(@"Ошибка загрузки справочника {0} для комбобокса {1}",
                    control.DictionaryCode, control.ObjCode));
                    return;
                }
                DataSet dictionaryData = dictionary.DictionaryViewData;

                // A trailing comma is added before splitting: "name" becomes ["name", ""], and the
                // empty alias is replaced so both text and value come from name; "name,id" gives
                // text from name and value from id.
                var dictionaryFields = control.DictionaryFieldsList + ",";
                var aliases = dictionaryFields.Split(',');
                if (aliases.Length == 2)
                {
                    aliases[1] = aliases[0];
                }

                if (dictionaryData != null && dictionaryData.Tables.Count > 0)
                {
                    foreach (DataRow row in dictionaryData.Tables[0].Rows)
                    {
                        valueList.ValueListItems.Add(row[aliases[1]], row[aliases[0]].ToString());
                    }
                }
                else if (aliases.Length < 2)
                {
                    ClientLogger.Error(String.Format(@"Неверное значение DictionaryFieldsList = {0}", control.DictionaryFieldsList));
                }
            }
            ultraGridColumn.ValueList = valueList;
            // New rows default to the first item's data value, or to an empty string when the list
            // is empty.
            ultraGridColumn.DefaultCellValue = valueList.ValueListItems.Count > 0 ? ultraGridColumn.ValueList.GetValue(0) : "";
        }

        /// <summary>
        /// Возвращает колонку по ключю.
        /// </summary>
        /// <param name="ultraGrid">грид</param>
        /// <param name="key">ключь</param>
        public static UltraGridColumn GetColumnByKey(UltraGrid ultraGrid, string key)
        {
            if (ultraGrid == null)
            {
                ClientLogger.Error("Для получения колонки по ключю передан не инициализированный грид.");
                return null;
            }
            foreach (UltraGridColumn ultraGridColumn in ultraGrid.DisplayLayout.Bands[0].Columns)
            {
                if (Misc.IsStringsEqual(ultraGridColumn.Key, key))
                {
                    return ultraGridColumn;
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves the control's DictionaryColumnList, with spaces removed and split on commas
        /// ("a, b" becomes a and b), to band-0 columns of the grid that column.ThisControl returns.
        /// A field matches a column key or the ObjCode stored in Tag. Results follow the list
        /// order, and unmatched fields are skipped.
        /// </summary>
        public static List<UltraGridColumn> GetColumnsList(IControl column)
        {
            List<UltraGridColumn> resultList = new List<UltraGridColumn>();
            var fieldsStr = column.DictionaryColumnList.Replace(" ", "");
            var fields = fieldsStr.Split(',');
            var grid = column.ThisControl as UltraGrid;
            foreach (var field in fields)
            {
                foreach (UltraGridColumn ultraGridColumn in grid.DisplayLayout.Bands[0].Columns)
                {
                    if (Misc.IsStringsEqual(ultraGridColumn.Key, field))
                    {
                        resultList.Add(ultraGridColumn);
                        break;
                    }
                    if (ultraGridColumn.Tag != null && Misc.IsStringsEqual(ultraGridColumn.Tag, field))
                    {
                        resultList.Add(ultraGridColumn);
                        break;
                    }
                }
            }
            return resultList;
        }

        /// <summary>
        /// Есть ли вообше справочник у колонки WGrid
        /// </summary>
        private static bool HasDictionary(ControlTemplate column)
        {
            if (column == null)
            {
                MessageBox.Show("Не найден код колонки таблицы.", @"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (!Misc.IsStringEmpty(column.ControlDictMethod))
            {
                return true;
            }
            return !Misc.IsStringEmpty(column.DictionaryCode);
        }

        /// <summary>
        /// Вызов справочника для активной ячейки грида
        ///    вызывает OnCallDictionary
        /// </summary>
        /// <param name="grid">Grid-объект</param>
        /// <param name="filter">продавливать значение ячейки</param>
        /// <returns>true - загружен словарь</returns>
        private bool CallDict(UltraGrid grid, bool filter)
        {
            // если грид пустой - выходим
            if (grid == null)
            {
                return false;
            }

            if (ReadOnly)
                return false;

            // если ячейка активная и выбрана
            var cell = grid.ActiveCell;
            if (cell == null)
            {
                return false;
            }
            var col = cell.Column;
            if (col == null)
            {
                return false;
            }
            WGridColumn column = GetColumnControl(col);
            if (column == null)
            {
                MessageBox.Show("Не найден код колонки таблицы.", @"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (!HasDictionary(column))
            {
                return false;
            }

            if (Misc.IsStringEmpty(column.ControlDictMethod))
            {
                return true;
            }

            if (filter)
            {
                column.OnCallDictionary(column, cell.Text);
            }
            else
            {
                column.OnCallDictionary(column, null);
            }
            return true;
        }

        /// <summary>
        /// Checks the active cell's text through the column's lost-focus method. With no method
        /// configured the text is accepted (true); read-only mode, no active cell or an unknown
        /// column give false.
        /// </summary>
        private bool LostedFocus(UltraGrid grid)
        {
            if (grid == null)
                return false;

            if (ReadOnly) //если режим просмотра
                return false;


            UltraGridCell cell = grid.ActiveCell;
            if (cell == null) // если ячек нет
                return false;

            UltraGridColumn col = cell.Column;
            if (col == null) // если ячек нет
                return false;

            WGridColumn column = GetColumnControl(col);
            if (column == null)
            {
                MessageBox.Show("Не найден код колонки таблицы.", @"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (Misc.IsStringEmpty(column.ControlLostFocusMethod))
                return true;

            return column.OnLostFocus(column, cell.Text);

        }

        /// <summary>
        /// Находит минимальное значение поля "link"
        /// </summary>
        private static int FindMinimalLink(DataTable dataTable)
        {
            int resultMinimalLink = 0;
            foreach (DataRow dataRow in dataTable.Rows)
            {
                if (dataRow.RowState != DataRowState.Deleted && dataRow[LINK] != DBNull.Value && !Misc.IsStringEmpty(dataRow[LINK]))
                {
                    var rowLink = Convert.ToInt32(dataRow[LINK]);
                    if (rowLink < resultMinimalLink)
                    {
                        resultMinimalLink = rowLink;
                    }
                }
            }
            resultMinimalLink--;
            return resultMinimalLink;
        }

        /// <summary>
        /// Перемещает активную ячейку грида на следующий столбец.
        /// </summary>
        /// <param name="grid">грид</param>
        private void ActivateNextCell(UltraGrid grid)
        {
            if (grid == null)
            {
                return;
            }
            if (grid.ActiveCell == null)
            {
                return;
            }
            var activeCell = grid.ActiveCell;
            var nextColumn = activeCell.Column.GetRelatedVisibleColumn(VisibleRelation.Next);
            UltraGridCell nextCell;
            if (nextColumn == null)
            {
                var nextRow = activeCell.Row.GetSibling(SiblingRow.Next);
                if (nextRow == null)
                {
                    nextRow = AddRow();
                }
                nextColumn = activeCell.Column.GetRelatedVisibleColumn(VisibleRelation.First);
                // A failed add leaves no row to move to.
                if (nextColumn == null || nextRow == null)
                {
                    return;
                }
                nextCell = nextRow.Cells[nextColumn];
            }
            else
            {
                nextCell = activeCell.Row.Cells[nextColumn];
            }
            nextCell.Activate();
            if (nextCell.CanEnterEditMode)
            {
                grid.PerformAction(UltraGridAction.EnterEditMode);
            }
        }
        #endregion UTIL Functions

        /// <summary>
        /// Добавить пустую строку
        /// </summary>
        public UltraGridRow AddRow()
        {
            try
            {
                var rowView = m_grid.ActiveRow != null ? m_grid.ActiveRow.ListObject as DataRowView : null;

                DataRow newRow = DataSource.NewRow();
                if (rowView != null)
                {
                    Utils.CopyRow(m_copyMethod, rowView.Row, newRow);
                }
                DataSource.Rows.Add(newRow);
                // AcceptChanges commits the whole table, so earlier added or changed rows lose
                // their pending state, not only the new one.
                DataSource.AcceptChanges();
                // The new row is found by its data row, wherever the grid's sorting has put it.
                UltraGridRow result = null;
                foreach (UltraGridRow gridRow in m_grid.Rows)
                {
                    if (((DataRowView)gridRow.ListObject).Row == newRow) result = gridRow;
                }
                m_grid.ActiveRow = result;
                return result;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка добавления строки в грид", ex);
                MessageBox.Show("Ошибка добавления строки", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return null;
        }

        /// <summary>
        /// The value and content members are not used for this control; data goes through
        /// DataSource. Reading raises NotImplementedException, while SetText does nothing.
        /// </summary>
        public override void SetControlContent(ControlContent controlContent)
        {
            throw new NotImplementedException();
        }

        public override ControlContent GetContent()
        {
            throw new NotImplementedException();
        }

        protected override object GetValue()
        {
            throw new NotImplementedException();
        }

        protected override void SetValue(object value)
        {
            throw new NotImplementedException();
        }

        protected override string GetText()
        {
            throw new NotImplementedException();
        }

        protected override void SetText(string text)
        {
        }

        /// <summary>
        /// Lists the configuration as one line per property; the verbatim string keeps the line
        /// breaks. Alias is shown as FieldAlias and DictionaryColumnList as DictionaryColumnsList.
        /// </summary>
        protected override string GetToolTipString()
        {
            const string rowDescr = @"AspType: [{0}]
ObjCode: [{1}]
ClassName: [{2}]
Attributes: [{3}]
Title: [{4}]
LabelAttribs: [{5}]
Dictionary: [{6}]
FieldAlias: [{7}]
FieldData: [{8}]
FieldKey: [{9}]
DictionaryAddParameter: [{10}]
DictionaryFieldsList: [{11}]
DictionaryColumnsList: [{12}]";
            return
                String.Format(rowDescr, AspType, ObjCode, ClassName, Attributes, Title, LabelAttribs, DictionaryCode, Alias,
                              FieldData, FieldKey, DictionaryAddParameter, DictionaryFieldsList, DictionaryColumnList);
        }

        /// <summary>
        /// Удалить строку из источника данных
        /// </summary>
        public void DelRow()
        {
            try
            {
                if (m_grid.ActiveRow == null)
                {
                    MessageBox.Show("Выберите строку для удаления", @"Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The row is removed by its data row, whatever the grid's order. Rows.Remove drops
                // the row from the table completely, without leaving it marked Deleted.
                DataSource.Rows.Remove(((DataRowView)m_grid.ActiveRow.ListObject).Row);

                // When no rows remain, the active row is not set here.
                if (m_grid.Rows.Count > 0)
                {
                    m_grid.ActiveRow = m_grid.Rows[m_grid.Rows.Count - 1];
                }
                // The columns report the change, so calculations over them (the document's sum) follow.
                foreach (ControlTemplate column in m_columns.Values) column.OnChanged(column, null);
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка удаления строки в грид", ex);
                MessageBox.Show("Ошибка удаления строки", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Raises RowDeleted only when it has subscribers, passing null args.
        /// </summary>
        private void OnRowDeleted()
        {
            if (RowDeleted != null)
            {
                RowDeleted(this, null);
            }
        }

        public UltraGridRow GetActiveRow()
        {
            // A null guard that returns no row instead of throwing.
            if (m_grid == null)
            {
                return null;
            }
            return m_grid.ActiveRow;
        }

        /// <summary>
        /// Paints the read-only colour only when read-only; otherwise the back colour is left as it
        /// is, not restored.
        /// </summary>
        protected override void SetReadonlyColor()
        {
            if (ReadOnly)
                m_grid.BackColor = ReadonlyColor;
        }
    }
}
