// Stand-in for Infragistics WinForms (UltraWinEditors): an editor button, shown as a clickable box inside the editor.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
    /// <summary>
    /// Кнопка редактора; нажатие поднимает Click с редактором в sender
    /// </summary>
    public class EditorButton
    {
        private readonly string m_key;
        private readonly Label m_button = new Label();

        public EditorButton(string key)
        {
            m_key = key;
            m_button.Dock = DockStyle.Right;
            m_button.Width = 22;
            m_button.Cursor = Cursors.Default;
            m_button.BorderStyle = BorderStyle.FixedSingle;
            m_button.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            m_button.BackColor = System.Drawing.SystemColors.Control;
            m_button.Click += delegate
            {
                if (Click != null)
                    Click(m_button.Parent, new EditorButtonEventArgs(this));
            };
        }

        public string Key
        {
            get { return m_key; }
        }

        public string Text
        {
            get { return m_button.Text; }
            set { m_button.Text = value; }
        }

        public event EditorButtonEventHandler Click;

        /// <summary>Кнопка на экране</summary>
        internal Label Control
        {
            get { return m_button; }
        }
    }

    /// <summary>
    /// Данные нажатия кнопки редактора
    /// </summary>
    public class EditorButtonEventArgs : System.EventArgs
    {
        private readonly EditorButton m_button;

        public EditorButtonEventArgs(EditorButton button)
        {
            m_button = button;
        }

        public EditorButton Button
        {
            get { return m_button; }
        }
    }

    public delegate void EditorButtonEventHandler(object sender, EditorButtonEventArgs e);
}
