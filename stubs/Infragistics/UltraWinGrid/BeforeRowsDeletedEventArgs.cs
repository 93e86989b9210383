// Stands in for Infragistics: arguments of BeforeRowsDeleted.
using System.ComponentModel;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Аргументы перед удалением строк; отменяемо.</summary>
    public class BeforeRowsDeletedEventArgs : CancelEventArgs
    {
        public BeforeRowsDeletedEventArgs(UltraGridRow[] rows, bool displayPromptMsg)
        {
            Rows = rows;
            DisplayPromptMsg = displayPromptMsg;
        }

        /// <summary>Удаляемые строки.</summary>
        public UltraGridRow[] Rows { get; private set; }

        /// <summary>Спрашивать ли подтверждение у пользователя.</summary>
        public bool DisplayPromptMsg { get; set; }
    }
}
