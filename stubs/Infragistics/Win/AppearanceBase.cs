// Stands in for Infragistics: the base of an appearance (colours, font, image, alignment).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win
{
    /// <summary>Набор свойств оформления элемента.</summary>
    public abstract class AppearanceBase
    {
        private object m_image;
        private Color m_backColor = Color.Empty;
        private Color m_foreColor = Color.Empty;
        private HAlign m_textHAlign;
        private VAlign m_textVAlign;
        private readonly FontData m_fontData = new FontData();

        /// <summary>Изменение любого свойства, влияющего на вид.</summary>
        internal event EventHandler Changed;

        protected AppearanceBase()
        {
            m_fontData.Changed += delegate { OnChanged(); };
        }

        /// <summary>Картинка (Image или Icon).</summary>
        public object Image { get { return m_image; } set { m_image = value; OnChanged(); } }

        /// <summary>Цвет фона.</summary>
        public Color BackColor { get { return m_backColor; } set { m_backColor = value; OnChanged(); } }

        /// <summary>Цвет текста.</summary>
        public Color ForeColor { get { return m_foreColor; } set { m_foreColor = value; OnChanged(); } }

        /// <summary>Горизонтальное выравнивание текста.</summary>
        public HAlign TextHAlign { get { return m_textHAlign; } set { m_textHAlign = value; OnChanged(); } }

        /// <summary>Горизонтальное выравнивание текста строкой.</summary>
        public string TextHAlignAsString
        {
            get { return m_textHAlign.ToString(); }
            set { TextHAlign = (HAlign)Enum.Parse(typeof(HAlign), value, true); }
        }

        /// <summary>Вертикальное выравнивание текста.</summary>
        public VAlign TextVAlign { get { return m_textVAlign; } set { m_textVAlign = value; OnChanged(); } }

        /// <summary>Шрифт.</summary>
        public FontData FontData { get { return m_fontData; } }

        /// <summary>Второй цвет фона (градиент; хранится).</summary>
        public Color BackColor2 { get; set; }

        /// <summary>Стиль градиента (хранится).</summary>
        public GradientStyle BackGradientStyle { get; set; }

        /// <summary>Цвет рамки (хранится).</summary>
        public Color BorderColor { get; set; }

        /// <summary>Второй цвет рамки (хранится).</summary>
        public Color BorderColor2 { get; set; }

        /// <summary>Горизонтальное выравнивание картинки.</summary>
        public HAlign ImageHAlign { get; set; }

        /// <summary>Вертикальное выравнивание картинки.</summary>
        public VAlign ImageVAlign { get; set; }

        /// <summary>Прозрачность элемента темы (хранится).</summary>
        public Alpha ThemedElementAlpha { get; set; }

        /// <summary>Картинка как System.Drawing.Image.</summary>
        internal Image GetImage()
        {
            if (m_image is Image) return (Image)m_image;
            if (m_image is Icon) return ((Icon)m_image).ToBitmap();
            return null;
        }

        /// <summary>Переносит заданные свойства в стиль ячейки.</summary>
        internal void ApplyTo(DataGridViewCellStyle style, Font baseFont)
        {
            if (!m_backColor.IsEmpty) style.BackColor = m_backColor;
            if (!m_foreColor.IsEmpty) style.ForeColor = m_foreColor;
            if (m_fontData.IsSet) style.Font = m_fontData.ToFont(style.Font ?? baseFont);
            if (m_textHAlign != HAlign.Default || m_textVAlign != VAlign.Default)
                style.Alignment = ToAlignment(m_textHAlign, m_textVAlign);
        }

        /// <summary>Переносит заданные свойства в элемент управления.</summary>
        internal void ApplyTo(Control control)
        {
            if (!m_backColor.IsEmpty) control.BackColor = m_backColor;
            if (!m_foreColor.IsEmpty) control.ForeColor = m_foreColor;
            if (m_fontData.IsSet) control.Font = m_fontData.ToFont(control.Font);
        }

        /// <summary>Выравнивание в терминах Windows Forms.</summary>
        internal static DataGridViewContentAlignment ToAlignment(HAlign h, VAlign v)
        {
            int col = h == HAlign.Center ? 1 : h == HAlign.Right ? 2 : 0;
            int row = v == VAlign.Top ? 0 : v == VAlign.Bottom ? 2 : 1;
            return (DataGridViewContentAlignment)(1 << (row * 4 + col));
        }

        protected void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
