/*
 * Builds a file-picker control: a panel holding a read-only text editor and a button. The
 * constructor creates the child controls and exposes the panel as the template's control, but
 * defers layout to AfterInit, which runs on the Initialized event. Clicking the button opens a
 * file dialog and stores the chosen path as the control's text. The text is read from and written
 * to the editor, and content pairs that text with the value held in m_content.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Infragistics.Win.Misc;
using Infragistics.Win.UltraWinEditors;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Выбор файла
    /// </summary>
    public class WebFileChooser : ControlTemplate
    {
        #region Constructor

        public WebFileChooser(DataRow dataRow)
            : base(dataRow)
        {
            panel = new Panel();
            m_editor = new UltraTextEditor();
            m_button = new UltraButton();

            m_control = panel;

            // Layout waits for Initialized because it checks AttributesDictionary for Width and
            // Height and applies defaults only when they are absent.
            Initialized += AfterInit;
        } 
        #endregion 

        #region AfterInit

        protected void AfterInit(object obj, EventArgs args)
        {
            panel.Controls.Add(m_editor);
            panel.Controls.Add(m_button);

            if (!AttributesDictionary.ContainsKey("Width"))
            {
                panel.Width = 200;
            }

            if(!AttributesDictionary.ContainsKey("Height"))
            {
                panel.Height = 22;
            }

            m_editor.AutoSize = false;
            // With the default height of 22, the editor and the button are both 19 high and start
            // at top 2.
            m_editor.Height = panel.Height - 3;
            m_button.Height = m_editor.Height;

            m_editor.Top = 2;
            m_button.Top = m_editor.Top;
            m_button.Width = 70;
            // With the default width of 200, the editor is 200 - 6 - 70 = 124 wide at left 2, and
            // the button sits at left 128 and ends at 198. The anchors then stretch the editor and
            // keep the button on the right edge when the panel resizes.
            m_editor.Width = panel.Width - 6 - m_button.Width;
            m_editor.Left = 2;
            m_button.Left = m_editor.Left + m_editor.Width + 2;
            m_editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            m_button.Text = "Выбрать...";
            // Being read-only, the path can only change through the dialog or through the content
            // and text setters.
            m_editor.ReadOnly = true;
            m_editor.ShowOverflowIndicator = true;

            m_button.Click += ButtonClicked;
        }

        #endregion 

        private void ButtonClicked(object obj, EventArgs args)
        {
            using (OpenFileDialog fileDialog = new OpenFileDialog())
            {
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    // If the dialog is cancelled, the current text is left unchanged.
                    Text = fileDialog.FileName;
                }
            }
        }

        protected override string GetText()
        {
            return m_editor.Text;
        }

        protected override void SetText(string text)
        {
            m_editor.Text = text;
        }

        public override ControlContent GetContent()
        {
            return new ControlContent(m_editor.Text, m_content.Value);
        }

        /// <summary>
        /// Установить значение
        /// </summary>
        /// <param name="controlContent">Новое значение</param>
        public override void SetControlContent(ControlContent controlContent)
        {
            // A null content clears both the displayed text and the stored value.
            if (controlContent == null)
            {
                m_editor.Text = null;
                m_content.Value = null;
            }
            else
            {
                m_editor.Text = controlContent.Text;
                m_content.Value = controlContent.Value;
            }
        }

        /// <summary>
        /// Установить цвет для режима Только для просмотра
        /// </summary>
        protected override void SetReadonlyColor()
        {
            if (m_editor.ReadOnly)
            {
                m_editor.BackColor = ReadonlyColor;
            }
        }

        #region Fields

        private readonly Panel panel;
        
        /// <summary>
        /// Поле ввода
        /// </summary>
        private readonly UltraTextEditor m_editor;

        /// <summary>
        /// Кнопка выбора файла
        /// </summary>
        private readonly UltraButton m_button; 
        #endregion 
    }
}
