// Stands in for Infragistics: a worksheet.
namespace Infragistics.Excel
{
    /// <summary>Лист книги.</summary>
    public class Worksheet
    {
        private readonly WorksheetRowCollection m_rows = new WorksheetRowCollection();
        private readonly WorksheetColumnCollection m_columns = new WorksheetColumnCollection();

        internal Worksheet(string name)
        {
            // Name is read-only here, unlike Infragistics, where it can be set.
            Name = name;
        }

        /// <summary>Имя листа.</summary>
        public string Name { get; private set; }

        /// <summary>Строки.</summary>
        public WorksheetRowCollection Rows { get { return m_rows; } }

        /// <summary>Колонки.</summary>
        public WorksheetColumnCollection Columns { get { return m_columns; } }
    }
}
