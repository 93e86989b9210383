// Stands in for Infragistics: the Infragistics.Win enumerations the client uses.
namespace Infragistics.Win
{
    /// <summary>Логическое значение с вариантом «по умолчанию».</summary>
    public enum DefaultableBoolean { Default, True, False }

    /// <summary>Стиль отображения встроенного редактора.</summary>
    public enum EmbeddableElementDisplayStyle { Default, Standard, DottedFocusBorder, Office2007 }

    /// <summary>Стиль кнопки.</summary>
    public enum UIElementButtonStyle { Default, FlatBorderless, Office2007CommandButton, VisualStudio2005Button }

    /// <summary>Стиль рамки.</summary>
    public enum UIElementBorderStyle { Default, None, Solid, Rounded1, Rounded4, Inset, Raised }

    /// <summary>Стиль градиента.</summary>
    public enum GradientStyle { Default, None, Vertical, Horizontal }

    /// <summary>Горизонтальное выравнивание.</summary>
    public enum HAlign { Default, Left, Center, Right }

    /// <summary>Вертикальное выравнивание.</summary>
    public enum VAlign { Default, Top, Middle, Bottom }

    /// <summary>Значок подсказки.</summary>
    public enum ToolTipImage { Default, None, Info, Warning, Error }

    /// <summary>Прозрачность элемента темы.</summary>
    public enum Alpha { Default, Opaque, Transparent, UseAlphaLevel }

    /// <summary>Цветовая схема Office 2007.</summary>
    public enum Office2007ColorScheme { Blue, Black, Silver }
}
