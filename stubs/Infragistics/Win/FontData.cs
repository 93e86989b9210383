// Stands in for Infragistics: font settings of an appearance.
using System;
using System.Drawing;

namespace Infragistics.Win
{
    /// <summary>Настройки шрифта оформления.</summary>
    public class FontData
    {
        /// <summary>
        /// This stub keeps only Bold, Name and SizeInPoints, unlike Infragistics FontData, which
        /// also has Italic, Underline and Strikeout settings.
        /// </summary>
        private DefaultableBoolean m_bold;
        private string m_name;
        private float m_sizeInPoints;

        internal event EventHandler Changed;

        /// <summary>Полужирный шрифт.</summary>
        public DefaultableBoolean Bold { get { return m_bold; } set { m_bold = value; OnChanged(); } }

        /// <summary>Полужирный шрифт строкой ("True"/"False"/"Default").</summary>
        public string BoldAsString
        {
            get { return m_bold.ToString(); }
            set { Bold = (DefaultableBoolean)Enum.Parse(typeof(DefaultableBoolean), value, true); }
        }

        /// <summary>Имя шрифта.</summary>
        public string Name { get { return m_name; } set { m_name = value; OnChanged(); } }

        /// <summary>Размер в пунктах (0 - не задан).</summary>
        public float SizeInPoints { get { return m_sizeInPoints; } set { m_sizeInPoints = value; OnChanged(); } }

        internal bool IsSet
        {
            get { return m_bold != DefaultableBoolean.Default || !string.IsNullOrEmpty(m_name) || m_sizeInPoints > 0; }
        }

        /// <summary>Шрифт на основе базового с учётом заданных настроек.</summary>
        internal Font ToFont(Font baseFont)
        {
            if (!IsSet || baseFont == null)
                return baseFont;
            FontStyle style = baseFont.Style;
            if (m_bold == DefaultableBoolean.True) style |= FontStyle.Bold;
            if (m_bold == DefaultableBoolean.False) style &= ~FontStyle.Bold;
            return new Font(string.IsNullOrEmpty(m_name) ? baseFont.FontFamily.Name : m_name,
                m_sizeInPoints > 0 ? m_sizeInPoints : baseFont.SizeInPoints, style, GraphicsUnit.Point);
        }

        private void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
