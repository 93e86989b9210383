// Stands in for Infragistics: the UltraGrid control - a hierarchical data grid over a DataSet/DataTable/DataView, shown by a DataGridView.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>
    /// Грид с полосами: корневая таблица источника и дочерние таблицы его связей DataRelation.
    /// Строки и ячейки - обёртки над строками DataView; показ - DataGridView в виртуальном
    /// режиме, где дочерние строки раскрытой строки идут под ней с отступом.
    /// </summary>
    public class UltraGrid : Control, ISupportInitialize
    {
        #region Поля

        private readonly GridView m_view;
        private readonly FilterBar m_filterBar;
        private readonly UltraGridLayout m_layout;
        private readonly RowsCollection m_noRows;
        private readonly List<UltraGridRow> m_display = new List<UltraGridRow>();
        private readonly List<UltraGridRow> m_selected = new List<UltraGridRow>();
        private readonly List<DataRowView> m_pendingNew = new List<DataRowView>();
        private readonly Dictionary<UltraGridColumn, string> m_filters = new Dictionary<UltraGridColumn, string>();
        private readonly HashSet<Control> m_hookedEditors = new HashSet<Control>();
        private object m_dataSource;
        private string m_dataMember = "";
        private DataSet m_boundSet;
        private RowsCollection m_rows;
        private UltraGridRow m_activeRow;
        private UltraGridCell m_activeCell;
        private UltraGridRow m_anchorRow;
        private bool m_initializing;
        private bool m_backColorSet;
        private bool m_editorReady;
        private int m_syncing;
        private int m_suspend;
        private bool m_refreshPending;
        private int m_initRowDepth;
        private bool m_syncingColumns;
        private int m_viewPressed;

        #endregion

        public UltraGrid()
        {
            m_layout = new UltraGridLayout(this);
            m_noRows = new RowsCollection(this, null, null, null);
            m_view = new GridView(this);
            m_view.Dock = DockStyle.Fill;
            m_filterBar = new FilterBar(this);
            m_filterBar.Dock = DockStyle.Top;
            m_filterBar.Visible = false;
            Controls.Add(m_view);
            Controls.Add(m_filterBar);

            m_view.CellValueNeeded += View_CellValueNeeded;
            m_view.CellValuePushed += View_CellValuePushed;
            m_view.CellFormatting += View_CellFormatting;
            m_view.CellPainting += View_CellPainting;
            m_view.CellBeginEdit += View_CellBeginEdit;
            m_view.EditingControlShowing += View_EditingControlShowing;
            m_view.CellMouseClick += View_CellMouseClick;
            m_view.CellDoubleClick += View_CellDoubleClick;
            m_view.CellMouseDown += View_CellMouseDown;
            m_view.RowHeaderMouseClick += View_CellMouseDown;
            m_view.MouseDown += (s, e) => m_viewPressed = Environment.TickCount;
            m_view.ColumnHeaderMouseClick += View_ColumnHeaderMouseClick;
            m_view.ColumnWidthChanged += View_ColumnWidthChanged;
            m_view.ColumnDisplayIndexChanged += View_ColumnDisplayIndexChanged;
            m_view.DataError += (s, e) => e.ThrowException = false;
            m_view.KeyPress += (s, e) => OnKeyPress(e);
            m_view.Scroll += (s, e) => m_filterBar.Relayout(m_view);
            m_view.SizeChanged += (s, e) => m_filterBar.Relayout(m_view);
            m_view.RowHeadersWidthChanged += (s, e) => m_filterBar.Relayout(m_view);
        }

        #region События

        /// <summary>После привязки, когда полосы и колонки созданы.</summary>
        public event InitializeLayoutEventHandler InitializeLayout;

        /// <summary>Для каждой новой строки в порядке показа; повторно (ReInitialize) после изменения данных строки.</summary>
        public event InitializeRowEventHandler InitializeRow;

        /// <summary>Двойной щелчок по строке.</summary>
        public event DoubleClickRowEventHandler DoubleClickRow;

        /// <summary>Двойной щелчок по ячейке.</summary>
        public event EventHandler<DoubleClickCellEventArgs> DoubleClickCell;

        /// <summary>После записи значения ячейки.</summary>
        public event EventHandler<CellEventArgs> AfterCellUpdate;

        /// <summary>Изменение текста ячейки при правке (на каждое изменение).</summary>
        public event EventHandler<CellEventArgs> CellChange;

        /// <summary>После входа в режим правки.</summary>
        public event EventHandler AfterEnterEditMode;

        /// <summary>После смены активной строки.</summary>
        public event EventHandler AfterRowActivate;

        /// <summary>Перед уходом с активной строки; отменяемо.</summary>
        public event CancelEventHandler BeforeRowDeactivate;

        /// <summary>После добавления строки через полосу.</summary>
        public event EventHandler<RowEventArgs> AfterRowInsert;

        /// <summary>Перед удалением строк; отменяемо.</summary>
        public event EventHandler<BeforeRowsDeletedEventArgs> BeforeRowsDeleted;

        /// <summary>После удаления строк.</summary>
        public event EventHandler AfterRowsDeleted;

        /// <summary>После изменения фильтра строк.</summary>
        public event EventHandler<AfterRowFilterChangedEventArgs> AfterRowFilterChanged;

        #endregion

        #region Свойства

        /// <summary>Источник данных: DataSet, DataTable или DataView. Задание привязывает грид.</summary>
        public object DataSource
        {
            get { return m_dataSource; }
            set
            {
                m_dataSource = value;
                if (!m_initializing) Bind();
            }
        }

        /// <summary>Таблица DataSet, к которой привязан грид (пусто - первая).</summary>
        public string DataMember
        {
            get { return m_dataMember; }
            set
            {
                m_dataMember = value ?? "";
                if (!m_initializing && m_dataSource != null) Bind();
            }
        }

        /// <summary>Раскладка.</summary>
        public UltraGridLayout DisplayLayout { get { return m_layout; } }

        /// <summary>Строки корневой полосы.</summary>
        public RowsCollection Rows { get { return m_rows ?? m_noRows; } }

        /// <summary>Когда изменения передаются источнику (хранится; ячейки пишутся сразу).</summary>
        public UpdateMode UpdateMode { get; set; }

        /// <summary>Активная строка. Смена вызывает BeforeRowDeactivate (отменяемо) и AfterRowActivate.</summary>
        public UltraGridRow ActiveRow
        {
            get { return m_activeRow; }
            set
            {
                if (value == m_activeRow) return;
                if (!LeaveActiveRow()) return;
                m_activeRow = value;
                m_activeCell = null;
                SyncViewCurrent();
                if (value != null) AfterRowActivate?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Активная ячейка (null - нет; присвоение null завершает правку).</summary>
        public UltraGridCell ActiveCell
        {
            get { return m_activeCell; }
            set
            {
                if (value == null)
                {
                    if (m_view.IsCurrentCellInEditMode) m_view.EndEdit();
                    m_activeCell = null;
                    return;
                }
                if (value.Row != m_activeRow)
                {
                    ActiveRow = value.Row;
                    if (m_activeRow != value.Row) return;
                }
                m_activeCell = value;
                SyncViewCurrent();
            }
        }

        public override Color BackColor
        {
            get { return base.BackColor; }
            set
            {
                base.BackColor = value;
                m_backColorSet = true;
                ApplySettings();
            }
        }

        #endregion

        #region Методы

        /// <summary>Привязывает грид к источнику заново.</summary>
        public void DataBind()
        {
            Bind();
        }

        /// <summary>Выполняет действие над активной ячейкой.</summary>
        public bool PerformAction(UltraGridAction action)
        {
            // Every action other than ExitEditMode is handled here as entering edit mode on the
            // active cell, unlike Infragistics, where each UltraGridAction value, such as moving
            // to the next row or cell, does its own work.
            if (action == UltraGridAction.ExitEditMode) return m_view.EndEdit();
            if (m_activeCell == null || !CanEdit(m_activeCell)) return false;
            SyncViewCurrent();
            return m_view.CurrentCell != null && m_view.BeginEdit(true);
        }

        /// <summary>Завершает правку и передаёт несохранённые строки источнику данных.</summary>
        public void UpdateData()
        {
            if (m_view.IsCurrentCellInEditMode) m_view.EndEdit();
            foreach (DataRowView rowView in m_pendingNew.ToArray())
            {
                if (rowView.IsNew || rowView.IsEdit) rowView.EndEdit();
            }
            m_pendingNew.Clear();
            if (m_activeRow != null) CommitRow(m_activeRow);
        }

        /// <summary>Завершает пакетное обновление: перерисовывает грид.</summary>
        public void EndUpdate()
        {
            // In Infragistics this ends painting that a matching BeginUpdate suspended; this stub
            // has no BeginUpdate, so the call only invalidates the table so it repaints.
            m_view.Invalidate();
        }

        /// <summary>Оформление из файла предустановок: у заменителя своих предустановок нет.</summary>
        public void ApplyPresetFromXml(string fileName)
        {
        }

        public void BeginInit()
        {
            m_initializing = true;
        }

        public void EndInit()
        {
            m_initializing = false;
            ApplySettings();
            if (m_dataSource != null) Bind();
        }

        #endregion

        #region Привязка

        private void Bind()
        {
            if (m_rows != null) m_rows.Detach();
            if (m_boundSet != null) m_boundSet.Relations.CollectionChanged -= OnRelationsChanged;
            m_boundSet = null;
            m_rows = null;
            m_layout.Bands.Clear();
            m_activeRow = null;
            m_activeCell = null;
            m_anchorRow = null;
            m_selected.Clear();
            m_pendingNew.Clear();
            m_filters.Clear();
            m_filterBar.Reset();

            DataTable table;
            DataView view = ResolveView(out table);
            if (view != null)
            {
                UltraGridBand root = new UltraGridBand(this, table.TableName, table, null, null, 0);
                m_layout.Bands.Add(root);
                AddChildBands(root, new List<DataRelation>());
                if (table.DataSet != null)
                {
                    m_boundSet = table.DataSet;
                    m_boundSet.Relations.CollectionChanged += OnRelationsChanged;
                }
                m_rows = new RowsCollection(this, root, view, null);
                InitializeLayout?.Invoke(this, new InitializeLayoutEventArgs(m_layout));
                m_layout.ApplyLoaded();
            }
            SyncViewColumns();
            ApplySettings();
            SuspendRefresh();
            try
            {
                if (m_rows != null) m_rows.Sync();
            }
            finally
            {
                ResumeRefresh(true);
            }
        }

        private DataView ResolveView(out DataTable table)
        {
            table = null;
            DataView view = m_dataSource as DataView;
            if (view != null)
            {
                table = view.Table;
                return view;
            }
            table = m_dataSource as DataTable;
            DataSet set = m_dataSource as DataSet;
            if (set != null)
            {
                table = m_dataMember.Length > 0 ? set.Tables[m_dataMember] : set.Tables.Count > 0 ? set.Tables[0] : null;
            }
            return table != null ? table.DefaultView : null;
        }

        private void AddChildBands(UltraGridBand band, List<DataRelation> chain)
        {
            foreach (DataRelation relation in band.Table.ChildRelations)
            {
                if (chain.Contains(relation)) continue;
                UltraGridBand child = new UltraGridBand(this, relation.RelationName, relation.ChildTable, relation, band, m_layout.Bands.Count);
                m_layout.Bands.Add(child);
                band.ChildBands.Add(child);
                chain.Add(relation);
                AddChildBands(child, chain);
                chain.Remove(relation);
            }
        }

        private void OnRelationsChanged(object sender, CollectionChangeEventArgs e)
        {
            Bind();
        }

        internal void OnSchemaChanged()
        {
            Bind();
        }

        #endregion

        #region Строки: события, правка, удаление

        internal void FireInitializeRow(UltraGridRow row, bool reInitialize)
        {
            // Изменения, которые делает сам обработчик, не вызывают повторной инициализации.
            if (reInitialize && m_initRowDepth > 0) return;
            m_initRowDepth++;
            try
            {
                InitializeRow?.Invoke(this, new InitializeRowEventArgs(row, reInitialize));
            }
            finally
            {
                m_initRowDepth--;
            }
        }

        internal void FireAfterCellUpdate(UltraGridCell cell)
        {
            AfterCellUpdate?.Invoke(this, new CellEventArgs(cell));
        }

        internal UltraGridRow AddNewRow(UltraGridBand band)
        {
            RowsCollection rows = null;
            if (band.ParentBand == null)
            {
                rows = m_rows;
            }
            else if (m_activeRow != null && m_activeRow.Band == band.ParentBand)
            {
                foreach (UltraGridChildBand child in m_activeRow.ChildBands.Items)
                {
                    if (child.Band == band) rows = child.Rows;
                }
            }
            if (rows == null) throw new InvalidOperationException("Нет коллекции строк для добавления в полосу " + band.Key);
            DataRowView rowView;
            SuspendRefresh();
            try
            {
                rowView = rows.View.AddNew();
                foreach (UltraGridColumn column in band.Columns)
                {
                    if (column.DefaultCellValue != null && column.DataColumn != null) rowView.Row[column.DataColumn] = column.DefaultCellValue;
                }
            }
            finally
            {
                ResumeRefresh(false);
            }
            m_pendingNew.Add(rowView);
            UltraGridRow row = rows.Find(rowView.Row);
            ActiveRow = row;
            AfterRowInsert?.Invoke(this, new RowEventArgs(row));
            return row;
        }

        internal void CommitRow(UltraGridRow row)
        {
            if (m_view.IsCurrentCellInEditMode && m_activeRow == row) m_view.EndEdit();
            DataRowView rowView = row.ListObject;
            if (rowView.IsNew || rowView.IsEdit) rowView.EndEdit();
            m_pendingNew.Remove(rowView);
        }

        internal bool DeleteRows(UltraGridRow[] rows, bool displayPrompt)
        {
            if (rows.Length == 0) return false;
            BeforeRowsDeletedEventArgs args = new BeforeRowsDeletedEventArgs(rows, displayPrompt);
            BeforeRowsDeleted?.Invoke(this, args);
            if (args.Cancel) return false;
            if (args.DisplayPromptMsg && MessageBox.Show(string.Format("Удалить выбранные строки ({0})?", rows.Length),
                "Удаление строк", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return false;
            }
            if (m_view.IsCurrentCellInEditMode) m_view.CancelEdit();
            SuspendRefresh();
            try
            {
                foreach (UltraGridRow row in rows)
                {
                    m_pendingNew.Remove(row.ListObject);
                    row.ListObject.Delete();
                }
            }
            finally
            {
                ResumeRefresh(false);
            }
            AfterRowsDeleted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        internal bool CanEdit(UltraGridCell cell)
        {
            UltraGridBand band = cell.Column.Band;
            if (band.Effective(band.Override.AllowUpdate, m_layout.Override.AllowUpdate) == DefaultableBoolean.False) return false;
            if (ClickAction(cell.Column) == CellClickAction.RowSelect) return false;
            return cell.Column.CellActivation == Activation.AllowEdit && !cell.Column.IsReadOnly;
        }

        /// <summary>Редактор ячейки, если она сейчас правится.</summary>
        internal Control EditorOf(UltraGridCell cell)
        {
            if (!m_view.IsCurrentCellInEditMode || m_view.CurrentCell == null) return null;
            Point current = m_view.CurrentCellAddress;
            if (current.Y >= m_display.Count || m_display[current.Y] != cell.Row) return null;
            UltraGridColumn column = (UltraGridColumn)m_view.Columns[current.X].Tag;
            return column.Key == cell.Column.Key ? m_view.EditingControl : null;
        }

        /// <summary>
        /// Показывает новое значение ячейки в её редакторе, если она правится, чтобы конец правки
        /// не записал поверх него прежний текст. Записи самого грида (текст редактора при конце
        /// правки, построение строк) редактор не трогают; CellChange при этом не вызывается.
        /// </summary>
        internal void ShowInEditor(UltraGridCell cell)
        {
            Control editor = m_suspend == 0 ? EditorOf(cell) : null;
            if (editor == null) return;
            bool ready = m_editorReady;
            m_editorReady = false;
            editor.Text = cell.DisplayText;
            m_editorReady = ready;
        }

        internal Appearance CreateAppearance()
        {
            Appearance appearance = new Appearance();
            appearance.Changed += delegate { InvalidateView(); };
            return appearance;
        }

        #endregion

        #region Активная строка и выделение

        private bool LeaveActiveRow()
        {
            if (m_activeRow == null) return true;
            CancelEventArgs args = new CancelEventArgs();
            BeforeRowDeactivate?.Invoke(this, args);
            return !args.Cancel;
        }

        internal bool BeforeViewCurrentChange(int rowIndex)
        {
            if (m_syncing > 0 || rowIndex < 0 || rowIndex >= m_display.Count) return true;
            return m_display[rowIndex] == m_activeRow || LeaveActiveRow();
        }

        internal void AfterViewCurrentChange()
        {
            if (m_syncing > 0) return;
            Point current = m_view.CurrentCellAddress;
            UltraGridRow row = current.Y >= 0 && current.Y < m_display.Count ? m_display[current.Y] : null;
            UltraGridColumn column = current.X >= 0 && current.X < m_view.Columns.Count ? (UltraGridColumn)m_view.Columns[current.X].Tag : null;
            // Таблица сама сбрасывает текущую ячейку (-1) при перестройке; активная строка при этом остаётся.
            if (row == null) return;
            m_activeCell = column != null ? CellOf(row, column) : null;
            if (row == m_activeRow) return;
            m_activeRow = row;
            if (column != null && ClickAction(column) == CellClickAction.RowSelect && (ModifierKeys & (Keys.Control | Keys.Shift)) == 0)
            {
                SelectOnly(row);
            }
            AfterRowActivate?.Invoke(this, EventArgs.Empty);
        }

        private void SyncViewCurrent()
        {
            int rowIndex = m_activeRow == null ? -1 : m_display.IndexOf(m_activeRow);
            m_syncing++;
            try
            {
                if (rowIndex < 0 || m_view.Columns.Count == 0)
                {
                    if (m_view.CurrentCell != null) m_view.CurrentCell = null;
                    return;
                }
                DataGridViewColumn viewColumn = m_activeCell != null ? ViewColumnOf(m_activeCell.Column) : null;
                if (viewColumn == null || !viewColumn.Visible)
                {
                    Point current = m_view.CurrentCellAddress;
                    viewColumn = current.X >= 0 && m_view.Columns[current.X].Visible ? m_view.Columns[current.X]
                        : m_view.Columns.GetFirstColumn(DataGridViewElementStates.Visible);
                }
                if (viewColumn == null) return;
                Point address = m_view.CurrentCellAddress;
                if (address.X != viewColumn.Index || address.Y != rowIndex) m_view.CurrentCell = m_view[viewColumn.Index, rowIndex];
            }
            catch (InvalidOperationException)
            {
                // Таблица не может сменить текущую ячейку (например, во время её собственной правки).
            }
            finally
            {
                m_syncing--;
            }
        }

        internal bool IsSelected(UltraGridRow row)
        {
            return m_selected.Contains(row);
        }

        internal void SetSelected(UltraGridRow row, bool selected)
        {
            if (selected && !m_selected.Contains(row))
            {
                if (!MultiSelect) m_selected.Clear();
                m_selected.Add(row);
                m_anchorRow = row;
            }
            else if (!selected)
            {
                m_selected.Remove(row);
            }
            InvalidateView();
        }

        private void SelectOnly(UltraGridRow row)
        {
            m_selected.Clear();
            SetSelected(row, true);
        }

        private bool MultiSelect
        {
            get
            {
                UltraGridBand root = RootBand;
                SelectType type = root != null && root.Override.SelectTypeRow != SelectType.Default ? root.Override.SelectTypeRow : m_layout.Override.SelectTypeRow;
                return type == SelectType.Default || type == SelectType.Extended || type == SelectType.ExtendedAutoDrag;
            }
        }

        #endregion

        #region Фильтр

        internal void SetFilter(UltraGridColumn column, string text)
        {
            m_filters[column] = text;
            RefreshView();
            AfterRowFilterChanged?.Invoke(this, new AfterRowFilterChangedEventArgs(column));
        }

        private bool FilterActive
        {
            get
            {
                UltraGridBand root = RootBand;
                if (root == null) return false;
                FilterUIType ui = root.Override.FilterUIType != FilterUIType.Default ? root.Override.FilterUIType : m_layout.Override.FilterUIType;
                return ui == FilterUIType.FilterRow
                    && root.Effective(root.Override.AllowRowFiltering, m_layout.Override.AllowRowFiltering) == DefaultableBoolean.True;
            }
        }

        private bool PassesFilter(UltraGridRow row)
        {
            UltraGridBand root = RootBand;
            FilterOperatorDefaultValue op = root.Override.FilterOperatorDefaultValue != FilterOperatorDefaultValue.Default
                ? root.Override.FilterOperatorDefaultValue : m_layout.Override.FilterOperatorDefaultValue;
            foreach (KeyValuePair<UltraGridColumn, string> filter in m_filters)
            {
                if (string.IsNullOrEmpty(filter.Value)) continue;
                string text = row.Cells[filter.Key].DisplayText;
                bool passes = op == FilterOperatorDefaultValue.Equals ? string.Equals(text, filter.Value, StringComparison.CurrentCultureIgnoreCase)
                    : op == FilterOperatorDefaultValue.Contains ? text.IndexOf(filter.Value, StringComparison.CurrentCultureIgnoreCase) >= 0
                    : text.StartsWith(filter.Value, StringComparison.CurrentCultureIgnoreCase);
                if (!passes) return false;
            }
            return true;
        }

        #endregion

        #region Показ

        private UltraGridBand RootBand { get { return m_layout.Bands.Count > 0 ? m_layout.Bands[0] : null; } }

        internal void SuspendRefresh()
        {
            m_suspend++;
        }

        internal void ResumeRefresh(bool refresh)
        {
            m_suspend--;
            if (m_suspend == 0 && (refresh || m_refreshPending)) RefreshView();
        }

        internal void InvalidateView()
        {
            m_view.Invalidate();
        }

        /// <summary>Пересчитывает показываемые строки (фильтр, скрытие, раскрытие) и обновляет таблицу.</summary>
        internal void RefreshView()
        {
            if (m_suspend > 0)
            {
                m_refreshPending = true;
                return;
            }
            bool filter = FilterActive;
            // Создание дочерних строк вызывает InitializeRow, обработчик может снова запросить
            // пересчёт; тогда список строится заново (не более трёх раз).
            for (int pass = 0; pass == 0 || (m_refreshPending && pass < 3); pass++)
            {
                m_refreshPending = false;
                m_suspend++;
                try
                {
                    m_display.Clear();
                    if (m_rows != null)
                    {
                        foreach (UltraGridRow row in m_rows) row.FilteredOut = filter && !PassesFilter(row);
                        AddDisplayRows(m_rows);
                    }
                }
                finally
                {
                    m_suspend--;
                }
            }
            m_refreshPending = false;
            if (m_activeRow != null && m_activeRow.ParentCollection.IndexOf(m_activeRow) < 0)
            {
                m_activeRow = null;
                m_activeCell = null;
            }
            m_selected.RemoveAll(r => r.ParentCollection.IndexOf(r) < 0);
            m_syncing++;
            try
            {
                int count = m_view.Columns.Count > 0 ? m_display.Count : 0;
                if (m_view.RowCount != count) m_view.RowCount = count;
            }
            finally
            {
                m_syncing--;
            }
            SyncViewCurrent();
            m_view.Invalidate();
            m_filterBar.Relayout(m_view);
        }

        private void AddDisplayRows(RowsCollection rows)
        {
            foreach (UltraGridRow row in rows)
            {
                if (row.Hidden || row.FilteredOut) continue;
                m_display.Add(row);
                if (!row.Expanded) continue;
                foreach (UltraGridChildBand child in row.ChildBands.Items)
                {
                    if (!child.Band.Hidden) AddDisplayRows(child.Rows);
                }
            }
        }

        internal void OnSettingsChanged()
        {
            if (m_initializing) return;
            ApplySettings();
            SyncViewColumns();
            RefreshView();
        }

        internal void OnColumnsChanged(UltraGridBand band)
        {
            if (band == RootBand && !m_initializing) SyncViewColumns();
            InvalidateView();
        }

        internal void OnSortChanged(UltraGridBand band)
        {
            SortRows(m_rows, band);
            SyncViewColumns();
            RefreshView();
        }

        private static void SortRows(RowsCollection rows, UltraGridBand band)
        {
            if (rows == null) return;
            if (rows.Band == band) rows.Sort();
            foreach (UltraGridRow row in rows)
            {
                foreach (UltraGridChildBand child in row.CreatedChildBands) SortRows(child.RowsIfCreated, band);
            }
        }

        private void ApplySettings()
        {
            UltraGridOverride settings = m_layout.Override;
            UltraGridBand root = RootBand;
            m_view.AutoSizeColumnsMode = m_layout.AutoFitStyle == AutoFitStyle.ResizeAllColumns
                ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
            m_view.RowHeadersVisible = settings.RowSelectors != DefaultableBoolean.False;
            m_view.ColumnHeadersVisible = root == null || root.ColHeadersVisible;
            m_view.BackgroundColor = m_layout.Appearance != null && !m_layout.Appearance.BackColor.IsEmpty ? m_layout.Appearance.BackColor
                : m_backColorSet ? BackColor : SystemColors.Window;

            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            cellStyle.BackColor = m_backColorSet ? BackColor : SystemColors.Window;
            cellStyle.ForeColor = SystemColors.WindowText;
            cellStyle.Font = Font;
            if (settings.RowAppearance != null) settings.RowAppearance.ApplyTo(cellStyle, Font);
            if (settings.CellAppearance != null) settings.CellAppearance.ApplyTo(cellStyle, Font);
            m_view.DefaultCellStyle = cellStyle;

            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle(m_view.ColumnHeadersDefaultCellStyle);
            headerStyle.Font = Font;
            if (settings.HeaderAppearance != null)
            {
                m_view.EnableHeadersVisualStyles = false;
                settings.HeaderAppearance.ApplyTo(headerStyle, Font);
            }
            m_view.ColumnHeadersDefaultCellStyle = headerStyle;
            DataGridViewCellStyle selectorStyle = new DataGridViewCellStyle(m_view.RowHeadersDefaultCellStyle);
            selectorStyle.Font = Font;
            if (settings.RowSelectorAppearance != null) settings.RowSelectorAppearance.ApplyTo(selectorStyle, Font);
            m_view.RowHeadersDefaultCellStyle = selectorStyle;

            bool filter = FilterActive;
            if (m_filterBar.Visible != filter)
            {
                m_filterBar.Visible = filter;
                if (!filter) m_filterBar.Clear();
            }
            m_filterBar.Relayout(m_view);
        }

        /// <summary>Приводит колонки таблицы к колонкам корневой полосы (тип колонки следует стилю).</summary>
        private void SyncViewColumns()
        {
            if (m_syncingColumns) return;
            m_syncingColumns = true;
            m_syncing++;
            try
            {
                UltraGridBand root = RootBand;
                List<UltraGridColumn> columns = root != null ? root.Columns.InVisibleOrder() : new List<UltraGridColumn>();
                bool rebuild = m_view.Columns.Count != columns.Count;
                for (int i = 0; !rebuild && i < columns.Count; i++)
                {
                    DataGridViewColumn existing = ViewColumnOf(columns[i]);
                    rebuild = existing == null || existing.Tag != columns[i] || existing.GetType() != ViewColumnType(columns[i]);
                }
                if (rebuild)
                {
                    if (m_view.IsCurrentCellInEditMode) m_view.CancelEdit();
                    m_view.CurrentCell = null;
                    m_view.Columns.Clear();
                    foreach (UltraGridColumn column in columns)
                    {
                        DataGridViewColumn viewColumn = (DataGridViewColumn)Activator.CreateInstance(ViewColumnType(column));
                        viewColumn.Tag = column;
                        viewColumn.Name = column.Key;
                        viewColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
                        m_view.Columns.Add(viewColumn);
                    }
                }
                bool fill = m_layout.AutoFitStyle == AutoFitStyle.ResizeAllColumns;
                for (int i = 0; i < columns.Count; i++)
                {
                    UltraGridColumn column = columns[i];
                    DataGridViewColumn viewColumn = ViewColumnOf(column);
                    viewColumn.DisplayIndex = i;
                    viewColumn.HeaderText = column.Header.Caption;
                    viewColumn.Visible = !column.Hidden;
                    // Флажки переключает сам грид (ToggleCheck), таблица их не правит.
                    viewColumn.ReadOnly = viewColumn is DataGridViewCheckBoxColumn;
                    viewColumn.MinimumWidth = Math.Max(2, column.MinWidth);
                    viewColumn.Resizable = column.MaxWidth > 0 && column.MaxWidth == column.MinWidth ? DataGridViewTriState.False : DataGridViewTriState.True;
                    if (fill) viewColumn.FillWeight = Math.Max(1, column.Width);
                    else viewColumn.Width = Math.Max(viewColumn.MinimumWidth, column.Width);
                    viewColumn.HeaderCell.SortGlyphDirection = column.SortIndicator == SortIndicator.Ascending ? SortOrder.Ascending
                        : column.SortIndicator == SortIndicator.Descending ? SortOrder.Descending : SortOrder.None;
                    if (column.CellAppearance.TextHAlign != HAlign.Default)
                    {
                        viewColumn.DefaultCellStyle.Alignment = AppearanceBase.ToAlignment(column.CellAppearance.TextHAlign, column.CellAppearance.TextVAlign);
                    }
                    DataGridViewComboBoxColumn combo = viewColumn as DataGridViewComboBoxColumn;
                    if (combo != null)
                    {
                        combo.Items.Clear();
                        foreach (ValueListItem item in column.ValueList.ValueListItems) combo.Items.Add(item.DisplayText ?? "");
                    }
                    DataGridViewTextBoxColumn text = viewColumn as DataGridViewTextBoxColumn;
                    if (text != null && column.MaxLength > 0) text.MaxInputLength = column.MaxLength;
                }
                if (rebuild && m_rows != null) m_view.RowCount = m_display.Count;
            }
            finally
            {
                m_syncing--;
                m_syncingColumns = false;
            }
            if (!m_initializing) SyncViewCurrent();
            m_filterBar.Relayout(m_view);
        }

        private static Type ViewColumnType(UltraGridColumn column)
        {
            if (column.Style == ColumnStyle.CheckBox) return typeof(DataGridViewCheckBoxColumn);
            if (column.Style == ColumnStyle.DropDownList && column.ValueList != null) return typeof(DataGridViewComboBoxColumn);
            return typeof(DataGridViewTextBoxColumn);
        }

        private DataGridViewColumn ViewColumnOf(UltraGridColumn column)
        {
            foreach (DataGridViewColumn viewColumn in m_view.Columns)
            {
                UltraGridColumn shown = (UltraGridColumn)viewColumn.Tag;
                if (shown == column || string.Equals(shown.Key, column.Key, StringComparison.OrdinalIgnoreCase)) return viewColumn;
            }
            return null;
        }

        /// <summary>Ячейка строки в колонке с тем же ключом (у дочерней полосы - свои колонки).</summary>
        private static UltraGridCell CellOf(UltraGridRow row, UltraGridColumn column)
        {
            if (row.Band == column.Band) return row.Cells[column];
            int index = row.Band.Columns.IndexOf(column.Key);
            return index >= 0 ? row.Cells[index] : null;
        }

        private UltraGridCell CellAt(int rowIndex, int columnIndex)
        {
            if (rowIndex < 0 || rowIndex >= m_display.Count || columnIndex < 0 || columnIndex >= m_view.Columns.Count) return null;
            return CellOf(m_display[rowIndex], (UltraGridColumn)m_view.Columns[columnIndex].Tag);
        }

        private CellClickAction ClickAction(UltraGridColumn column)
        {
            if (column.CellClickAction != CellClickAction.Default) return column.CellClickAction;
            if (column.Band.Override.CellClickAction != CellClickAction.Default) return column.Band.Override.CellClickAction;
            return m_layout.Override.CellClickAction != CellClickAction.Default ? m_layout.Override.CellClickAction : CellClickAction.Edit;
        }

        private static bool ToBool(object value)
        {
            if (value is bool) return (bool)value;
            if (value == null || value == DBNull.Value) return false;
            string text = value.ToString();
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region События таблицы

        private void View_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            UltraGridCell cell = CellAt(e.RowIndex, e.ColumnIndex);
            if (cell == null) return;
            if (m_view.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn) e.Value = ToBool(cell.Value);
            else e.Value = cell.DisplayText;
        }

        private void View_CellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            UltraGridCell cell = CellAt(e.RowIndex, e.ColumnIndex);
            if (cell == null) return;
            SuspendRefresh();
            try
            {
                if (m_view.Columns[e.ColumnIndex] is DataGridViewCheckBoxColumn)
                {
                    cell.Value = ToBool(e.Value);
                    return;
                }
                string text = e.Value == null ? "" : e.Value.ToString();
                if (text == cell.DisplayText) return;
                cell.Value = cell.ParseText(text);
            }
            catch (FormatException)
            {
                // Текст, который не разбирается в тип колонки, не принимается: остаётся прежнее значение.
            }
            catch (InvalidCastException)
            {
            }
            catch (OverflowException)
            {
            }
            finally
            {
                ResumeRefresh(false);
            }
        }

        private void View_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= m_display.Count || e.ColumnIndex < 0) return;
            UltraGridRow row = m_display[e.RowIndex];
            UltraGridColumn column = (UltraGridColumn)m_view.Columns[e.ColumnIndex].Tag;
            UltraGridCell cell = CellOf(row, column);
            column.CellAppearance.ApplyTo(e.CellStyle, Font);
            if (row.AppearanceIfAny != null) row.AppearanceIfAny.ApplyTo(e.CellStyle, Font);
            if (cell != null && cell.AppearanceIfAny != null) cell.AppearanceIfAny.ApplyTo(e.CellStyle, Font);
            if (IsSelected(row))
            {
                Appearance selected = m_layout.Override.SelectedRowAppearance;
                e.CellStyle.BackColor = selected != null && !selected.BackColor.IsEmpty ? selected.BackColor : SystemColors.Highlight;
                e.CellStyle.ForeColor = selected != null && !selected.ForeColor.IsEmpty ? selected.ForeColor : SystemColors.HighlightText;
            }
            e.CellStyle.SelectionBackColor = e.CellStyle.BackColor;
            e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
        }

        private void View_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= m_display.Count) return;
            UltraGridRow row = m_display[e.RowIndex];
            if (e.ColumnIndex < 0)
            {
                Appearance selector = row.RowSelectorAppearanceIfAny;
                if (selector != null) selector.ApplyTo(e.CellStyle, Font);
                e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
                if (row.ShowsExpansionIndicator)
                {
                    Rectangle box = new Rectangle(e.CellBounds.Right - 13, e.CellBounds.Top + (e.CellBounds.Height - 9) / 2, 8, 8);
                    e.Graphics.FillRectangle(Brushes.White, box);
                    e.Graphics.DrawRectangle(Pens.Gray, box);
                    e.Graphics.DrawLine(Pens.Black, box.Left + 2, box.Top + 4, box.Right - 2, box.Top + 4);
                    if (!row.Expanded) e.Graphics.DrawLine(Pens.Black, box.Left + 4, box.Top + 2, box.Left + 4, box.Bottom - 2);
                }
                e.Handled = true;
                return;
            }
            // Дочерние строки показываются с отступом по уровню: содержимое первой видимой колонки (текст или флажок) сдвинуто вправо;
            // первая видимая колонка - по порядку показа (GetFirstColumn под Mono видимых колонок не находит).
            int displayIndex = m_view.Columns[e.ColumnIndex].DisplayIndex;
            if (row.Level > 0 && !m_view.Columns.Cast<DataGridViewColumn>().Any(other => other.Visible && other.DisplayIndex < displayIndex))
            {
                e.PaintBackground(e.ClipBounds, false);
                var state = e.Graphics.Save();
                e.Graphics.IntersectClip(e.CellBounds);
                e.Graphics.TranslateTransform(row.Level * 16, 0);
                e.Paint(e.CellBounds, DataGridViewPaintParts.ContentForeground);
                e.Graphics.Restore(state);
                e.Handled = true;
                return;
            }
            UltraGridCell cell = CellOf(row, (UltraGridColumn)m_view.Columns[e.ColumnIndex].Tag);
            Image image = cell != null && cell.AppearanceIfAny != null ? cell.AppearanceIfAny.GetImage() : null;
            if (image == null) return;
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All);
            HAlign align = cell.AppearanceIfAny.ImageHAlign;
            int x = align == HAlign.Center ? e.CellBounds.Left + (e.CellBounds.Width - image.Width) / 2
                : align == HAlign.Right ? e.CellBounds.Right - image.Width - 2 : e.CellBounds.Left + 2;
            e.Graphics.DrawImage(image, x, e.CellBounds.Top + (e.CellBounds.Height - image.Height) / 2, image.Width, image.Height);
            e.Handled = true;
        }

        private void View_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            UltraGridCell cell = CellAt(e.RowIndex, e.ColumnIndex);
            e.Cancel = cell == null || !CanEdit(cell);
            m_editorReady = false;
        }

        private void View_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (m_hookedEditors.Add(e.Control))
            {
                e.Control.TextChanged += delegate
                {
                    if (m_editorReady && m_view.IsCurrentCellInEditMode && m_activeCell != null) CellChange?.Invoke(this, new CellEventArgs(m_activeCell));
                };
                // Нажатие на активную ячейку открывает редактор, и второй щелчок двойного щелчка приходит уже в него.
                e.Control.MouseClick += delegate
                {
                    Point cell = m_view.CurrentCellAddress;
                    if (Environment.TickCount - m_viewPressed < SystemInformation.DoubleClickTime) View_CellDoubleClick(m_view, new DataGridViewCellEventArgs(cell.X, cell.Y));
                };
            }
            TextBox box = e.Control as TextBox;
            if (box != null && m_activeCell != null) box.MaxLength = m_activeCell.Column.MaxLength > 0 ? m_activeCell.Column.MaxLength : 32767;
            m_editorReady = true;
            if (IsHandleCreated) BeginInvoke(new MethodInvoker(() => { if (m_view.IsCurrentCellInEditMode) AfterEnterEditMode?.Invoke(this, EventArgs.Empty); }));
            else AfterEnterEditMode?.Invoke(this, EventArgs.Empty);
        }

        private void View_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) ToggleCheck(CellAt(e.RowIndex, e.ColumnIndex));
        }

        /// <summary>Переключает флажок ячейки-флажка (щелчок или пробел): CellChange, затем запись значения.</summary>
        private bool ToggleCheck(UltraGridCell cell)
        {
            if (cell == null || cell.Column.Style != ColumnStyle.CheckBox || !CanEdit(cell)) return false;
            CellChange?.Invoke(this, new CellEventArgs(cell));
            cell.Value = !ToBool(cell.Value);
            return true;
        }

        private void View_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= m_display.Count) return;
            UltraGridRow row = m_display[e.RowIndex];
            UltraGridCell cell = CellAt(e.RowIndex, e.ColumnIndex);
            if (cell != null) DoubleClickCell?.Invoke(this, new DoubleClickCellEventArgs(cell));
            DoubleClickRow?.Invoke(this, new DoubleClickRowEventArgs(row));
        }

        private void View_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || e.RowIndex < 0 || e.RowIndex >= m_display.Count) return;
            UltraGridRow row = m_display[e.RowIndex];
            if (e.ColumnIndex < 0)
            {
                if (row.ShowsExpansionIndicator && e.X >= m_view.RowHeadersWidth - 16)
                {
                    row.Expanded = !row.Expanded;
                    return;
                }
                ActiveRow = row;
            }
            else if (ClickAction((UltraGridColumn)m_view.Columns[e.ColumnIndex].Tag) != CellClickAction.RowSelect)
            {
                return;
            }
            if ((ModifierKeys & Keys.Control) != 0 && MultiSelect)
            {
                SetSelected(row, !IsSelected(row));
            }
            else if ((ModifierKeys & Keys.Shift) != 0 && MultiSelect && m_anchorRow != null && m_display.Contains(m_anchorRow))
            {
                int from = Math.Min(m_display.IndexOf(m_anchorRow), e.RowIndex);
                int to = Math.Max(m_display.IndexOf(m_anchorRow), e.RowIndex);
                UltraGridRow anchor = m_anchorRow;
                m_selected.Clear();
                for (int i = from; i <= to; i++) m_selected.Add(m_display[i]);
                m_anchorRow = anchor;
                InvalidateView();
            }
            else
            {
                SelectOnly(row);
            }
        }

        private void View_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            UltraGridColumn column = (UltraGridColumn)m_view.Columns[e.ColumnIndex].Tag;
            UltraGridBand band = column.Band;
            HeaderClickAction action = band.Override.HeaderClickAction != HeaderClickAction.Default ? band.Override.HeaderClickAction : m_layout.Override.HeaderClickAction;
            if (action == HeaderClickAction.Select) return;
            SortIndicator next = column.SortIndicator == SortIndicator.Ascending ? SortIndicator.Descending : SortIndicator.Ascending;
            band.SortedColumns.SetSort(column, next, !(action == HeaderClickAction.SortMulti && (ModifierKeys & Keys.Control) != 0));
        }

        private void View_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            if (!m_syncingColumns && m_layout.AutoFitStyle == AutoFitStyle.None)
            {
                UltraGridColumn column = (UltraGridColumn)e.Column.Tag;
                column.SetWidthFromView(e.Column.Width);
                if (column.Width != e.Column.Width) e.Column.Width = column.Width;
            }
            m_filterBar.Relayout(m_view);
        }

        private void View_ColumnDisplayIndexChanged(object sender, DataGridViewColumnEventArgs e)
        {
            if (m_syncingColumns) return;
            foreach (DataGridViewColumn viewColumn in m_view.Columns)
            {
                ((UltraGridColumn)viewColumn.Tag).VisiblePosition = viewColumn.DisplayIndex;
            }
            m_filterBar.Relayout(m_view);
        }

        /// <summary>Клавиши таблицы вне правки: Enter - в KeyPress грида, Delete - удаление, +/- - раскрытие.</summary>
        internal bool HandleViewKey(Keys keyData)
        {
            UltraGridRow row = m_activeRow;
            switch (keyData)
            {
                case Keys.Enter:
                    return true;
                case Keys.Space:
                    return m_activeCell != null && ToggleCheck(m_activeCell);
                case Keys.Delete:
                    if (row == null || m_view.IsCurrentCellInEditMode) return false;
                    UltraGridBand band = row.Band;
                    if (band.Effective(band.Override.AllowDelete, m_layout.Override.AllowDelete) == DefaultableBoolean.False) return true;
                    DeleteRows(m_selected.Count > 0 ? m_selected.ToArray() : new[] { row }, true);
                    return true;
                case Keys.Add:
                case Keys.Subtract:
                    if (row == null || !row.ShowsExpansionIndicator) return false;
                    row.Expanded = keyData == Keys.Add;
                    return true;
            }
            return false;
        }

        internal void RaiseKeyPress(char key)
        {
            OnKeyPress(new KeyPressEventArgs(key));
        }

        protected override void Dispose(bool disposing)
        {
            // Источник данных переживает грид: отписываемся от его изменений.
            if (disposing)
            {
                if (m_rows != null) m_rows.Detach();
                if (m_boundSet != null) m_boundSet.Relations.CollectionChanged -= OnRelationsChanged;
                m_rows = null;
                m_boundSet = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            ApplySettings();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            m_view.Focus();
        }

        #endregion
    }
}
