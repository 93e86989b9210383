using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using Infragistics.Win.UltraWinGrid;
using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// A grid-bound field whose value is read and written through the active row of its owning
    /// grid.
    /// </summary>
    public class WGridColumn : ControlTemplate
    {
        private WGrid m_grid;
        private int m_columnWidth = -1;
        private Dictionary m_dictionary;
        /// <summary>
        /// Stays -1 when the schema has no parsable order value.
        /// </summary>
        private readonly int m_order = -1;
        private bool m_readOnly;
        private bool m_dependentDictionary;

        public int ColumnWidth { get { return m_columnWidth; } }

        public WGrid Grid {get { return m_grid; }}

        public Dictionary ColumnDictionary
        {
            get { return m_dictionary; }
            set { m_dictionary = value; }
        }

        public bool ReadOnly
        {
            get { return m_readOnly; }
            set
            {
                m_readOnly = value;
                SetReadonlyColor();
            }
        }

        public int Order { get { return m_order; } }

        public override string DictionaryCode
        {
            get
            {
                if (ThisControl == null)
                {
                    return "";
                }
                return ParseDictionaryCode((ThisControl as UltraGrid).ActiveRow);
            }
        }

        public bool IsDependentDictionary
        {
            get
            {
                return m_dependentDictionary;
            }
        }

        public WGridColumn(DataRow dataRow)
            : base(dataRow)
        {
            this.Initialized += AfterInit;

            object order = null;
            //Этот код для того чтобы 
            //работать как на старой так и на новой схеме.
            if (dataRow.Table.Columns.IndexOf("ORDER_NUMBER") > -1)
            {
                order = dataRow["ORDER_NUMBER"];
            }
            else if (dataRow.Table.Columns.IndexOf("ORDERS") > -1)
            {
                order = dataRow["ORDERS"];
            }
            if (order != DBNull.Value
                && !Misc.IsStringEmpty(order))
            {

                int orderResult;
                if (Int32.TryParse(order.ToString(), out orderResult))
                {
                    m_order = orderResult;
                }
            }
        }

        protected void AfterInit(object obj, EventArgs args)
        {
            int width;
            // The width attribute exists only after base initialization, so it is read in the
            // Initialized handler.
            if (AttributesDictionary.ContainsKey("Width")
                && Int32.TryParse(AttributesDictionary["Width"], out width))
            {
                m_columnWidth = width;
            }
        }

        public override void Draw(Control placeHolder, Infragistics.Win.UltraWinToolTip.UltraToolTipManager toolTipManager)
        {

        }

        protected override string GetText()
        {
            UltraGridRow row = m_grid.GetActiveRow();
            if (row == null)
            {
                return null;
            }
            UltraGridColumn col = GetGridColumn();
            if (col == null)
            {
                return null;
            }
            // The raw value is preferred; display text is used only when the value is empty, with
            // prompt characters trimmed from the result.
            string text = (row.Cells[col].Value == null || row.Cells[col].Value == DBNull.Value) ? null : row.Cells[col].Value.ToString();
            if (Misc.IsStringEmpty(text))
            {
                text = row.Cells[col].Text;
            }
            return text == null ? "" : text.Trim(col.PromptChar);
        }

        protected override void SetText(string text)
        {
            // Writes go nowhere when there is no active row or the column is absent.
            UltraGridRow row = m_grid.GetActiveRow();
            if (row == null)
            {
                return;
            }
            UltraGridColumn col = GetGridColumn();
            if (col == null)
            {
                return;
            }
            row.Cells[col].Value = text;
        }
        /// <summary>
        /// Возвращает код справочника если он задан, иначе очищает строку от зависимостей.
        /// </summary>
        /// <returns>код зависимого или свободного справочника.</returns>
        private string ParseDictionaryCode(UltraGridRow calledRow)
        {
            string resultDictionary = m_dictionaryCode;
            //если код справочника задан напрямую, парсинг не требуется.
            //Зависимый справочник начинается с символа "{" 
            if (resultDictionary.StartsWith("{"))
            {
                //для зависимых справочников в качестве кода справочника
                //указывается поле из которого формируется код для
                //загрузки справочника, он указывается в формате <code[]>
                //где [] - имя родительского поля.

                // Если в активной строке в колонке с указанным в ObjCode именем находится непустое значение,
                // то именно оно идет как код справочнка, если окажется, что такого поля в таблице нет,
                // то есть подозрение, что ссылка идет по связям наружу этой сетки и настоящую строку придется
                // вычислять

                if (calledRow == null)
                {
                    // это случай, когда работа идет с невязанной к документу сеткой
                    return string.Empty;
                }

                // This flag is only ever set to true, so once a dependent code is seen the column
                // stays dependent.
                m_dependentDictionary = true;
                resultDictionary = resultDictionary.Replace("{", string.Empty);
                resultDictionary = resultDictionary.Replace("}", string.Empty);
                // "{REGION}" reads the REGION cell of the given row; for example a value of 77
                // returns "77" as the dictionary code.
                if (calledRow.Band.Columns.Exists(resultDictionary))
                {
                    // A null cell Value would throw here instead of being logged.
                    if(calledRow.Cells[resultDictionary].Value.ToString() == string.Empty)
                    {
                        ClientLogger.Warn(string.Format(CultureInfo.InvariantCulture, "Зависимый справочник {0} контрола {1} ссылается на пустое поле", resultDictionary, ObjCode));
                        return null;
                    }
                    resultDictionary = calledRow.Cells[resultDictionary].Value.ToString();
                }
                else
                {
                    //поле отсутствует в таблице - идет переход по связи наружу.
                    // тогда, результат не вычисляется и справочник загружен не будет.
                    ClientLogger.Warn(string.Format(CultureInfo.InvariantCulture, "Зависимый справочник {0} контрола {1} ссылается на отсутвующее в таблице поле", resultDictionary, ObjCode));
                    return null;
                }
            }

            return resultDictionary;
        }

        public void BindWGrid(WGrid grid)
        {
            m_grid = grid;
            // Both bindings must run before text access; GetText reads the active row from m_grid
            // and the column from ThisControl.
            m_control = grid.ThisControl;
        }

        public void BindGrid(UltraGrid grid)
        {
            m_control = grid;
        }

        private UltraGridColumn GetGridColumn()
        {
            return WGrid.GetColumnByKey(ThisControl as UltraGrid, FieldData);
        }

        protected override void SetReadonlyColor()
        {
            // Turning read-only off does not restore the previous back colour.
            if (!ReadOnly)
            {
                return;
            }
            UltraGridColumn column = GetGridColumn();
            if (column != null)
            {
                column.CellAppearance.BackColor = ReadonlyColor;
            }
        }
    }
}
