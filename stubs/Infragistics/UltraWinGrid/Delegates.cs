// Stands in for Infragistics: the grid event delegates that the designer code names.
namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>Обработчик инициализации строки.</summary>
    public delegate void InitializeRowEventHandler(object sender, InitializeRowEventArgs e);

    /// <summary>Обработчик инициализации раскладки.</summary>
    public delegate void InitializeLayoutEventHandler(object sender, InitializeLayoutEventArgs e);

    /// <summary>Обработчик двойного щелчка по строке.</summary>
    public delegate void DoubleClickRowEventHandler(object sender, DoubleClickRowEventArgs e);
}
