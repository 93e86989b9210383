/*
 * Builds a fixed About dialog in its constructor: one label lists the complex name, the assembly
 * version, the BKS version, the connection settings, the user and the work mode, and an OK button
 * closes it.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// О программе: комплекс, версии программы и БКС, соединение и режим работы
    /// </summary>
    public class FormInfo : Form
    {
        #region Constructors

        public FormInfo()
        {
            Name = "FormInfo";
            Text = "О программе";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 210);

            Label info = new Label();
            info.SetBounds(12, 12, 416, 150);
            // Both the mode text and the BKS version depend on ObjectManager.IsOnline, so when
            // offline the dialog needs no server call at all.
            info.Text = string.Format("{0}\r\n\r\nВерсия программы: {1}\r\nВерсия БКС: {2}\r\n\r\nСервер приложений: {3}\r\n" +
                                      "SQL-сервер: {4}, база данных: {5}\r\nПользователь: {6}\r\nРежим: {7}",
                                      SmartClientSettings.ComplexName,
                                      Assembly.GetExecutingAssembly().GetName().Version,
                                      GetBksVersion(),
                                      SmartClientSettings.AppServer,
                                      SmartClientSettings.SqlServer,
                                      SmartClientSettings.DataBase,
                                      SmartClientSettings.UserName,
                                      ObjectManager.IsOnline ? "работа с сервером" : "автономная работа");
            Controls.Add(info);

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(348, 172, 80, 26);
            Controls.Add(ok);
            AcceptButton = ok;
            // OK serves as both accept and cancel button, so Enter and Esc both close the dialog
            // with DialogResult.OK.
            CancelButton = ok;
        }

        #endregion

        #region Private

        /// <summary>
        /// Версия БКС с сервера; без связи с сервером - "нет данных"
        /// </summary>
        private static string GetBksVersion()
        {
            // Offline the server is never asked; an empty string returned while online also falls
            // back to the placeholder.
            string version = ObjectManager.IsOnline ? CommonUtils.GetBksVersion() : null;
            return string.IsNullOrEmpty(version) ? "нет данных" : version;
        }

        #endregion
    }
}
