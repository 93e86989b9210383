// Stands in for Infragistics: a column header.
namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Заголовок колонки.</summary>
    public class ColumnHeader
    {
        /// <summary>
        /// Only Caption exists here; the Infragistics header has many more properties.
        /// </summary>
        private readonly UltraGridColumn m_column;
        private string m_caption;

        internal ColumnHeader(UltraGridColumn column, string caption)
        {
            m_column = column;
            m_caption = caption;
        }

        /// <summary>Текст заголовка.</summary>
        public string Caption
        {
            get { return m_caption; }
            set
            {
                m_caption = value;
                m_column.OnChanged();
            }
        }
    }
}
