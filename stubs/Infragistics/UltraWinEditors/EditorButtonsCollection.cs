// Stand-in for Infragistics WinForms (UltraWinEditors): the buttons of an editor, by key.
using System.Collections.Generic;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
    /// <summary>
    /// Кнопки редактора
    /// </summary>
    public class EditorButtonsCollection
    {
        private readonly Control m_editor;
        private readonly List<EditorButton> m_list = new List<EditorButton>();

        internal EditorButtonsCollection(Control editor)
        {
            m_editor = editor;
        }

        public int IndexOf(string key)
        {
            return m_list.FindIndex(button => button.Key == key);
        }

        public void Add(EditorButton button)
        {
            m_list.Add(button);
            m_editor.Controls.Add(button.Control);
        }
    }
}
