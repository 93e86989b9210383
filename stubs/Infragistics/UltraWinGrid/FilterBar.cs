// Stands in for Infragistics: the filter row of an UltraGrid (a text box over each visible column and a clear button).
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Строка фильтра над таблицей: поле ввода над каждой видимой колонкой.</summary>
    internal class FilterBar : Panel
    {
        /// <summary>
        /// The Infragistics filter row is a row inside the grid. This stub instead lays plain text
        /// boxes over the column positions of the DataGridView, and each keystroke passes the box
        /// text to SetFilter.
        /// </summary>
        private readonly UltraGrid m_grid;
        private readonly Button m_clear = new Button();
        private readonly Dictionary<UltraGridColumn, TextBox> m_boxes = new Dictionary<UltraGridColumn, TextBox>();

        internal FilterBar(UltraGrid grid)
        {
            m_grid = grid;
            Height = 22;
            m_clear.Text = "×";
            m_clear.FlatStyle = FlatStyle.Flat;
            m_clear.TabStop = false;
            m_clear.Click += delegate { Clear(); };
            Controls.Add(m_clear);
        }

        /// <summary>Очищает все поля фильтра.</summary>
        internal void Clear()
        {
            foreach (TextBox box in m_boxes.Values) box.Text = "";
        }

        /// <summary>Удаляет поля (после новой привязки).</summary>
        internal void Reset()
        {
            foreach (TextBox box in m_boxes.Values)
            {
                Controls.Remove(box);
                box.Dispose();
            }
            m_boxes.Clear();
        }

        /// <summary>Расставляет поля над колонками таблицы.</summary>
        internal void Relayout(DataGridView view)
        {
            if (!Visible) return;
            m_clear.SetBounds(0, 0, view.RowHeadersVisible ? view.RowHeadersWidth : 0, Height);
            HashSet<UltraGridColumn> present = new HashSet<UltraGridColumn>();
            foreach (DataGridViewColumn viewColumn in view.Columns)
            {
                UltraGridColumn column = (UltraGridColumn)viewColumn.Tag;
                present.Add(column);
                TextBox box;
                if (!m_boxes.TryGetValue(column, out box))
                {
                    box = new TextBox();
                    box.BorderStyle = BorderStyle.FixedSingle;
                    box.Tag = column;
                    box.TextChanged += delegate { m_grid.SetFilter(column, box.Text); };
                    m_boxes.Add(column, box);
                    Controls.Add(box);
                }
                Rectangle rect = viewColumn.Visible ? view.GetColumnDisplayRectangle(viewColumn.Index, false) : Rectangle.Empty;
                box.Visible = rect.Width > 0;
                if (box.Visible) box.SetBounds(view.Left + rect.X, 0, rect.Width, Height);
            }
            foreach (UltraGridColumn column in new List<UltraGridColumn>(m_boxes.Keys))
            {
                if (present.Contains(column)) continue;
                Controls.Remove(m_boxes[column]);
                m_boxes[column].Dispose();
                m_boxes.Remove(column);
            }
        }
    }
}
