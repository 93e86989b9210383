// Stands in for Infragistics: the add-new box settings (stored; the stand-in shows no such box).
namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Настройки панели добавления строк.</summary>
    public class AddNewBox
    {
        /// <summary>Стиль кнопок.</summary>
        public UIElementButtonStyle ButtonStyle { get; set; }

        /// <summary>Подсказка.</summary>
        public string Prompt { get; set; }

        /// <summary>Вид.</summary>
        public AddNewBoxStyle Style { get; set; }
    }
}
