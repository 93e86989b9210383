/*
 * Reads an exchange file when the form loads, asks the server for the file's field format, and
 * turns the file lines into a script that fills a server temporary table. The server checks that
 * script against the database and returns rows that are shown in the grid with their check result.
 * The same script is kept in m_script and sent again on Save, so the server stores the documents
 * under the list's object code. After saving, the form closes and the owning list is reloaded.
 * Save stays disabled until a load succeeds, so a script always exists before it can be sent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Загрузка документов из файла обмена (ЕДЭ): строки файла сверяются на сервере с базой,
    /// верные сохраняются документами текущего списка
    /// </summary>
    public class FormEDE : Form
    {
        #region Поля

        /// <summary>
        /// Временная таблица сервера со строками файла
        /// </summary>
        private const string TEMP_TABLE = "#EDE_DOCS";

        /// <summary>
        /// Разделитель полей строки файла
        /// </summary>
        private const char SEPARATOR = '|';

        private readonly string m_fileName;
        private readonly DocumentSchema m_schema;
        private readonly FormDocumentList m_formList;
        /// <summary>
        /// Built once in FormEDE_Load and resent unchanged by m_save_Click; it stays null when
        /// loading fails, which is why Save is enabled only at the end of a successful load.
        /// </summary>
        private string m_script;

        private Label m_fileLabel;
        private UltraGrid m_grid;
        private Button m_save;
        private Button m_close;

        #endregion

        /// <param name="fileName">файл обмена</param>
        /// <param name="schema">схема документов списка</param>
        /// <param name="formList">список документов, обновляемый после загрузки</param>
        public FormEDE(string fileName, DocumentSchema schema, FormDocumentList formList)
        {
            m_fileName = fileName;
            m_schema = schema;
            m_formList = formList;
            InitializeComponent();
            m_fileLabel.Text = "Файл: " + fileName;
            // Server work runs on Load, after InitializeComponent has created the grid and buttons
            // that the result fills.
            Load += FormEDE_Load;
        }

        #region Обработчики

        private void FormEDE_Load(object sender, EventArgs e)
        {
            // Any exception from reading the file, unpacking the data or setting up the grid
            // columns is logged and shown, and Save then stays disabled.
            try
            {
                ServerGetResult service = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (CommonUtils.ShowErrMsg(service, "Ошибка чтения файла обмена. "))
                    return;
                ServerQueryResult result = service.Service.GetEDEFormat(SmartClientSettings.ConnectionString);
                if (CommonUtils.ShowErrMsg(result, "Ошибка получения формата файла обмена. "))
                    return;
                // The format table has one row per file field, with FIELD_DATA naming the column
                // and TITLE its caption; its row order decides which split value goes into which
                // column in BuildScript.
                DataTable format = Utils.UnPackData<DataSet>(result.Data as byte[]).Tables[0];
                // The whole file is read as code page 1251 text, with one array element per line.
                m_script = BuildScript(format, File.ReadAllLines(m_fileName, Encoding.GetEncoding(1251)));

                result = service.Service.EDEGetDocumentList(SmartClientSettings.ConnectionString, m_script, m_schema.ObjectProperties.Code);
                if (CommonUtils.ShowErrMsg(result, "Ошибка чтения документов файла обмена. "))
                    return;
                m_grid.DataSource = Utils.UnPackData<DataSet>(result.Data as byte[]).Tables[0];
                // Captions come from the format, so the grid shows field titles rather than column
                // names.
                foreach (DataRow field in format.Rows)
                    m_grid.DisplayLayout.Bands[0].Columns[field["FIELD_DATA"].ToString()].Header.Caption = field["TITLE"].ToString();
                m_grid.DisplayLayout.Bands[0].Columns["STATE"].Hidden = true;
                m_grid.DisplayLayout.Bands[0].Columns["MESSAGE"].Header.Caption = "Результат проверки";
                m_save.Enabled = true;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Ошибка чтения файла обмена {0}", m_fileName), ex);
                MessageBox.Show("Ошибка чтения файла обмена: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void m_save_Click(object sender, EventArgs e)
        {
            ServerGetResult service = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
            if (CommonUtils.ShowErrMsg(service, "Ошибка сохранения документов. "))
                return;
            // Only the script is sent, so the server rebuilds the rows itself; nothing in the grid
            // goes back to it.
            ServerQueryResult result = service.Service.EDESaveDocuments(SmartClientSettings.ConnectionString, m_script, m_schema.ObjectProperties.Code);
            if (CommonUtils.ShowErrMsg(result, "Ошибка сохранения документов из файла обмена. "))
                return;
            // Save is disabled before closing so the script cannot be sent twice; the list is
            // reloaded after the form closes, and the server's own result is handled last.
            m_save.Enabled = false;
            Close();
            if (m_formList != null)
                m_formList.LoadDocumentListFromServer();
            CommonUtils.StandardResultHandler(Utils.UnPackData<DataSet>(result.Data as byte[]));
        }

        #endregion

        #region Закрытые методы

        /// <summary>
        /// Сценарий сервера: временная таблица с колонкой на каждое поле формата и строкой на каждую строку файла,
        /// значения передаются параметрами
        /// </summary>
        private static string BuildScript(DataTable format, string[] lines)
        {
            // Field i of the format becomes column [FIELD_DATA] and parameter @pi, so all three
            // lists share the same index.
            List<string> columns = new List<string>();
            List<string> parameters = new List<string>();
            List<string> declarations = new List<string>();
            for (int i = 0; i < format.Rows.Count; i++)
            {
                columns.Add(string.Format("[{0}]", format.Rows[i]["FIELD_DATA"]));
                parameters.Add("@p" + i);
                declarations.Add(string.Format("@p{0} nvarchar(4000)", i));
            }
            StringBuilder script = new StringBuilder();
            // Dropping an existing table first lets the script run again on the same connection,
            // for example when the same script is sent again on Save.
            script.AppendFormat("if object_id('tempdb..{0}') is not null drop table {0} ", TEMP_TABLE);
            // The join places the type after every column; for fields A and B this gives ([A]
            // varchar(4000), [B] varchar(4000)).
            script.AppendFormat("create table {0} ({1} varchar(4000))", TEMP_TABLE, string.Join(" varchar(4000), ", columns.ToArray()));
            // The insert text and the parameter declarations are built once and repeated as
            // arguments of every exec call.
            string insert = DocumentData.ToLiteral(string.Format("insert into {0} ({1}) values ({2})", TEMP_TABLE,
                                                               string.Join(", ", columns.ToArray()), string.Join(", ", parameters.ToArray())));
            string declare = DocumentData.ToLiteral(string.Join(", ", declarations.ToArray()));
            foreach (string line in lines)
            {
                // Blank or whitespace-only lines add no row.
                if (line.Trim().Length == 0)
                    continue;
                string[] values = line.Split(SEPARATOR);
                script.AppendFormat("\r\nexec sp_executesql {0}, {1}", insert, declare);
                // A line with fewer values gets empty strings for the missing fields, and values
                // beyond the field count are dropped; with three fields, "a|b" gives @p0 = a, @p1
                // = b, @p2 = "".
                for (int i = 0; i < columns.Count; i++)
                    script.AppendFormat(", @p{0} = {1}", i, DocumentData.ToLiteral(i < values.Length ? values[i].Trim() : ""));
            }
            return script.ToString();
        }

        /// <summary>
        /// Save starts disabled, and Close is also the cancel button, so Esc closes the form.
        /// </summary>
        private void InitializeComponent()
        {
            m_fileLabel = new Label();
            m_grid = new UltraGrid();
            m_save = new Button();
            m_close = new Button();
            SuspendLayout();

            m_fileLabel.SetBounds(8, 8, 704, 20);
            m_fileLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_grid.SetBounds(8, 32, 704, 320);
            m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            m_save.Text = "Загрузить";
            m_save.SetBounds(536, 360, 84, 24);
            m_save.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_save.Enabled = false;
            m_save.Click += m_save_Click;
            m_close.Text = "Закрыть";
            m_close.SetBounds(628, 360, 84, 24);
            m_close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_close.Click += delegate { Close(); };

            Text = "Загрузка документов из файла обмена";
            ClientSize = new Size(720, 392);
            Controls.AddRange(new Control[] { m_fileLabel, m_grid, m_save, m_close });
            CancelButton = m_close;
            StartPosition = FormStartPosition.CenterScreen;
            ResumeLayout(false);
        }

        #endregion
    }
}
