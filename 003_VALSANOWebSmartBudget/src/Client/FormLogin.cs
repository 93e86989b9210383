/*
 * Login dialog that copies the entered connection fields into SmartClientSettings and runs
 * LoginManager.TestConnection. Depending on the result it closes with OK in online or offline
 * mode, or it stays open showing a message. The chosen mode reaches the rest of the client through
 * ObjectManager.IsOnline, and the caller reads DialogResult. The password is never prefilled, and
 * it is cleared after a rejected login.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Client
{
    /// <summary>
    /// Окно входа: сервер приложений, SQL-сервер, база данных, пользователь и пароль.
    /// По OK проверяет соединение: при успехе - работа с сервером, при неверном пароле -
    /// повторный ввод, при недоступном сервере и сохраненном профиле - автономная работа из кэша
    /// </summary>
    public class FormLogin : Form
    {
        #region Fields

        private TextBox m_appServer;
        private TextBox m_sqlServer;
        private TextBox m_dataBase;
        private TextBox m_userName;
        private TextBox m_password;
        private Label m_message;
        private Button m_ok;
        private Button m_cancel;

        #endregion

        #region Constructors

        public FormLogin()
        {
            InitializeComponent();
            // Prefills everything but the password from the stored settings, with focus on the
            // user name.
            m_appServer.Text = SmartClientSettings.AppServer;
            m_sqlServer.Text = SmartClientSettings.SqlServer;
            m_dataBase.Text = SmartClientSettings.DataBase;
            m_userName.Text = SmartClientSettings.UserName;
            ActiveControl = m_userName;
        }

        #endregion

        #region Private

        /// <summary>
        /// Builds the controls in code; AddField lays out the five fields in 30-pixel rows, and
        /// Enter and Escape act as OK and Cancel through AcceptButton and CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Вход в систему";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 250);

            m_appServer = AddField("Сервер приложений", 0);
            m_sqlServer = AddField("SQL-сервер", 1);
            m_dataBase = AddField("База данных", 2);
            m_userName = AddField("Пользователь", 3);
            m_password = AddField("Пароль", 4);
            m_password.UseSystemPasswordChar = true;

            m_message = new Label();
            m_message.ForeColor = Color.DarkRed;
            m_message.SetBounds(12, 165, 396, 40);
            Controls.Add(m_message);

            m_ok = new Button();
            m_ok.Text = "OK";
            m_ok.SetBounds(240, 212, 80, 26);
            m_ok.Click += OkClick;
            Controls.Add(m_ok);

            m_cancel = new Button();
            m_cancel.Text = "Отмена";
            m_cancel.DialogResult = DialogResult.Cancel;
            m_cancel.SetBounds(328, 212, 80, 26);
            Controls.Add(m_cancel);

            AcceptButton = m_ok;
            CancelButton = m_cancel;
        }

        /// <summary>
        /// Row 0 puts the caption at y 15 and the box at y 12; row 4 gives 135 and 132, so all rows
        /// stay above the message label at y 165.
        /// </summary>
        private TextBox AddField(string caption, int row)
        {
            Label label = new Label();
            label.Text = caption;
            label.SetBounds(12, 15 + row * 30, 130, 20);
            Controls.Add(label);

            TextBox box = new TextBox();
            box.SetBounds(145, 12 + row * 30, 263, 22);
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Проверка соединения с введенными параметрами
        /// </summary>
        private void OkClick(object sender, EventArgs e)
        {
            // The values are stored before the argument-less test call and stay in
            // SmartClientSettings even if the login fails; only the password is kept untrimmed, so
            // its spaces count.
            SmartClientSettings.AppServer = m_appServer.Text.Trim();
            SmartClientSettings.SqlServer = m_sqlServer.Text.Trim();
            SmartClientSettings.DataBase = m_dataBase.Text.Trim();
            SmartClientSettings.UserName = m_userName.Text.Trim();
            SmartClientSettings.Password = m_password.Text;

            m_message.Text = "Проверка соединения...";
            // Refresh repaints the label at once, because the test runs on the UI thread and the
            // new text would otherwise show only after it returns.
            m_message.Refresh();
            Cursor = Cursors.WaitCursor;
            LoginResult result;
            try
            {
                result = LoginManager.TestConnection();
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            switch (result.SqlConnectResult)
            {
                case SqlConnectResult.Success:
                    ClientLogger.Info(string.Format("Вход пользователя [{0}], работа с сервером", SmartClientSettings.UserName));
                    ObjectManager.IsOnline = true;
                    // The connection string is saved only after a successful online login.
                    SmartClientSettings.SaveConnectionString();
                    DialogResult = DialogResult.OK;
                    return;

                case SqlConnectResult.LoginFailed:
                    m_message.Text = string.Format("Неверное имя пользователя или пароль. {0}", result.SqlConnectErrorMessage);
                    m_password.Clear();
                    m_password.Focus();
                    return;
            }

            // Every other SQL result ends up here: the message blames the SQL server when the
            // application server answered, otherwise the application server.
            string reason = result.WebServiceAccessible
                                ? string.Format("Нет соединения с SQL-сервером. {0}", result.SqlConnectErrorMessage)
                                : string.Format("Сервер приложений недоступен. {0}", result.WebServiceAccessErrorMessage);
            m_message.Text = reason;
            // Without offline permission the dialog stays open with the reason shown.
            if (!result.AllowOffline)
            {
                return;
            }

            // Answering No also keeps the dialog open, so the user can change the fields and try
            // again.
            if (MessageBox.Show(string.Format("{0}\r\nРаботать автономно с данными из локального кэша?", reason), "Вход в систему",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                ClientLogger.Info(string.Format("Вход пользователя [{0}], автономная работа", SmartClientSettings.UserName));
                ObjectManager.IsOnline = false;
                DialogResult = DialogResult.OK;
            }
        }

        #endregion
    }
}
