// Stand-in for Infragistics WinForms (UltraWinEditors): a text editor with buttons at its right edge.
namespace Infragistics.Win.UltraWinEditors
{
    /// <summary>
    /// Текстовый редактор с кнопками справа
    /// </summary>
    public class UltraTextEditor : TextEditorControlBase
    {
        private readonly EditorButtonsCollection m_buttonsRight;

        public UltraTextEditor()
        {
            m_buttonsRight = new EditorButtonsCollection(this);
        }

        public EditorButtonsCollection ButtonsRight
        {
            get { return m_buttonsRight; }
        }

        private Appearance m_appearance;

        /// <summary>Оформление: цвета и шрифт переносятся на редактор</summary>
        public Appearance Appearance
        {
            get { return m_appearance; }
            set
            {
                m_appearance = value;
                if (value != null)
                    value.ApplyTo(this);
            }
        }

        public EmbeddableElementDisplayStyle DisplayStyle { get; set; }

        public bool ShowOverflowIndicator { get; set; }
    }
}
