/*
 * Runs the database procedure named by the code and shows its result as one read-only grid per
 * returned table. The constructor only stores the code and sets up the window. The server call
 * waits for the Load event, so the query runs when the form is first shown, not when it is
 * created. Any failure, whether in getting the service or in the call itself, becomes an
 * unsuccessful result that is logged, shown to the user, and closes the form.
 */
using System;
using System.Data;
using System.Windows.Forms;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Просмотр состояния (например, лицевых счетов "ACC_STATE"): результат процедуры
    /// базы данных с именем кода, таблицы одна под другой
    /// </summary>
    public class FormState : Form
    {
        #region Fields

        private readonly string m_code;

        #endregion

        #region Constructors

        public FormState(string code)
        {
            m_code = code;
            Name = "FormState";
            Text = "Состояние счетов";
            Width = 640;
            Height = 400;
            MdiParent = Application.OpenForms["FormMain"];
            Load += delegate { LoadState(); };
        }

        #endregion

        #region Private

        /// <summary>
        /// Данные состояния с сервера (GetState)
        /// </summary>
        private void LoadState()
        {
            ServerQueryResult result;
            try
            {
                ServerGetResult service = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                // The code is sent as the whole statement, so for "ACC_STATE" the server receives
                // "exec ACC_STATE". When the service cannot be obtained, its own messages are
                // wrapped into a failed result so that both branches share the check below.
                result = service.Success
                    ? service.Service.GetState(SmartClientSettings.ConnectionString, string.Format("exec {0}", m_code))
                    : (ServerQueryResult)ServiceWrapper.GetResultObject(null, false, service.UserMessage, service.LogMessage);
            }
            catch (Exception e)
            {
                ClientLogger.Error(string.Format("Ошибка получения состояния [{0}]", m_code), e);
                // The exception becomes a failed result instead of leaving the method, so the user
                // still sees the message box and the form closes.
                result = (ServerQueryResult)ServiceWrapper.GetResultObject(null, e);
            }

            if (!result.Success)
            {
                ClientLogger.Error(string.Format("Состояние [{0}] не получено. {1}", m_code, result.LogMessage));
                MessageBox.Show(string.Format("Не удалось получить состояние. {0}", result.UserMessage), "Ошибка",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }

            DataSet data = Utils.UnPackData<DataSet>(result.Data as byte[]);
            // Tables are added from the last one to the first. Table 0 takes the remaining space
            // with Fill, and every other table is docked to the bottom.
            for (int i = data.Tables.Count - 1; i >= 0; i--)
            {
                DataGridView grid = new DataGridView();
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                grid.Dock = i == 0 ? DockStyle.Fill : DockStyle.Bottom;
                grid.DataSource = data.Tables[i];
                Controls.Add(grid);
            }
        }

        #endregion
    }
}
