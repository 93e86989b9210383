/*
 * Custom grid summary that adds up the source column only over rows whose INC cell parses to zero;
 * Begin resets the total, Aggregate is called per row, and End returns the sum as a double.
 */
using Infragistics.Win.UltraWinGrid;

namespace VALSANO.Web.SmartBudget.Forms
{
    class MySummary : ICustomSummaryCalculator
    {
        private double m_sum;

        #region ICustomSummaryCalculator Members

        public void BeginCustomSummary(Infragistics.Win.UltraWinGrid.SummarySettings summarySettings, Infragistics.Win.UltraWinGrid.RowsCollection rows)
        {
            m_sum = 0;
            return;
        }

        public void AggregateCustomSummary(Infragistics.Win.UltraWinGrid.SummarySettings summarySettings, Infragistics.Win.UltraWinGrid.UltraGridRow row)
        {
            // Rows in bands without an INC column are skipped, as are rows whose INC text does not
            // parse (DBNull gives an empty string). For example, rows INC 0/10, INC 1/5 and INC
            // 0/"abc" sum to 10.
            if (!row.Band.Columns.Exists("INC"))
                return;

            double inc;
            if (!double.TryParse(row.Cells["INC"].Value.ToString(), out inc))
                return;
            if (inc != 0)
                return;

            double result;
            if (double.TryParse(row.Cells[summarySettings.SourceColumn].Value.ToString(), out result))
                m_sum += result;

            return;
        }

        public object EndCustomSummary(Infragistics.Win.UltraWinGrid.SummarySettings summarySettings, Infragistics.Win.UltraWinGrid.RowsCollection rows)
        {
            return m_sum;
        }

        #endregion ICustomSummaryCalculator Members
    }
}
