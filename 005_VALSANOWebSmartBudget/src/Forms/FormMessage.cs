/*
 * Modal wait window with a caption, a message and a marquee bar; it has no control box, so the
 * user cannot close it and the code that shows it must call Close, as
 * ObjectManager.GetManagedWithProgress does when its worker completes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Окно ожидания: открывается на время обращения к сервису
    /// и закрывается по его окончании
    /// </summary>
    public class FormMessage : Form
    {
        #region Fields

        private Label m_message;
        private ProgressBar m_progress;

        #endregion

        #region Constructors

        public FormMessage(string caption, string message)
        {
            InitializeComponent();
            Text = caption;
            m_message.Text = message;
        }

        #endregion

        #region Private

        private void InitializeComponent()
        {
            m_message = new Label();
            m_progress = new ProgressBar();
            SuspendLayout();

            m_message.SetBounds(12, 12, 316, 20);
            m_progress.SetBounds(12, 40, 316, 18);
            m_progress.Style = ProgressBarStyle.Marquee;

            ClientSize = new Size(340, 70);
            Controls.Add(m_message);
            Controls.Add(m_progress);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
        }

        #endregion
    }
}
