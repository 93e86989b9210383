/*
 * Administers one document's settings, either per user or for all users. Load fills the user combo
 * with an extra first entry that means common values. It then fetches the document's properties
 * and builds a tree from their UID and PARENT_UID links. Selecting a node or a user calls
 * ShowProperty, which loads data from the service according to the property's TYPE. It shows a
 * text value, a checked list from a dictionary, or a grid of operation automats or note formats.
 * Save and both reset buttons act on the selected property for the selected user, then call
 * ShowProperty again to reload.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinTree;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Settings;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Администрирование настроек документа: дерево свойств, значения общие и пользователей,
    /// списки из справочников, просмотр автоматов операций и форматов примечания
    /// </summary>
    public class FormDocumentSettings : Form
    {
        #region Поля

        /// <summary>Типы свойств DOC_SETTINGS_GET</summary>
        private const int TYPE_SIMPLE = 1;
        /// <summary>
        /// TYPE value for properties chosen from a dictionary; these are saved as a checked list.
        /// </summary>
        private const int TYPE_REFER = 2;
        /// <summary>
        /// This TYPE value and the next are only shown in the grid; saving and reset are disabled
        /// for them.
        /// </summary>
        private const int TYPE_AUTOMAT = 3;
        private const int TYPE_FORMAT = 4;

        private readonly string m_docCode;
        private readonly DocumentSettingsUsers m_users = new DocumentSettingsUsers();
        /// <summary>
        /// Flat property rows from the service; each tree node keeps its row in Tag.
        /// </summary>
        private DataTable m_settings;
        /// <summary>
        /// Dictionary rows of the shown reference property. Row i matches item i of m_referList,
        /// and Save relies on that alignment.
        /// </summary>
        private DataTable m_refer;

        private ComboBox m_userCombo;
        private UltraTree m_tree;
        private Label m_info;
        private TextBox m_value;
        private CheckedListBox m_referList;
        private UltraGrid m_grid;
        private Button m_save;
        private Button m_reset;
        private Button m_resetAll;
        private Button m_close;

        #endregion

        /// <param name="code">код документа</param>
        public FormDocumentSettings(string code)
        {
            m_docCode = code;
            InitializeComponent();
            Load += FormDocumentSettings_Load;
        }

        #region Обработчики

        private void FormDocumentSettings_Load(object sender, EventArgs e)
        {
            if (CommonUtils.ShowErrMsg(m_users.LoadUsers(false), "Ошибка получения списка пользователей. "))
                return;
            m_users.Init(m_userCombo);
            // Index 0 is the common entry, which CurrentUid maps to "NULL". Setting SelectedIndex
            // raises SelectedIndexChanged, which calls ShowProperty while no node is selected yet.
            m_userCombo.Items.Insert(0, "<Для всех>");
            m_userCombo.SelectedIndex = 0;

            ServerGetResult service = GetService();
            if (service == null)
                return;
            ServerQueryResult result = service.Service.GetDocumentSettings(SmartClientSettings.ConnectionString, m_docCode);
            if (CommonUtils.ShowErrMsg(result, "Ошибка получения настроек документа. "))
                return;
            m_settings = Utils.UnPackData<DataSet>(result.Data as byte[]).Tables[0];
            // A null parent starts the tree from rows whose PARENT_UID is DBNull.
            BuildTree(null, m_tree.Nodes);
            m_tree.ExpandAll();
        }

        private void m_userCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The users helper is notified only for real users, not for the common entry.
            if (m_userCombo.SelectedIndex > 0)
                m_users.ComboIndexChanged();
            ShowProperty();
        }

        private void m_tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ShowProperty();
        }

        private void m_save_Click(object sender, EventArgs e)
        {
            DataRow property = SelectedProperty();
            ServerGetResult service = GetService();
            if (property == null || service == null)
                return;
            string connection = SmartClientSettings.ConnectionString;
            ServerQueryResult result;
            // TYPE must hold an Int32, because the value is unboxed directly.
            if ((int)property["TYPE"] == TYPE_REFER)
            {
                List<string> codes = new List<string>(), flags = new List<string>(), names = new List<string>();
                // Every dictionary row is sent with a flag, and only checked rows contribute
                // names. Example: rows A, B, C with B and C checked give codes A, B, C, flags 0,
                // 1, 1, and the names of B and C joined by ", ".
                for (int i = 0; i < m_refer.Rows.Count; i++)
                {
                    bool isChecked = m_referList.GetItemChecked(i);
                    codes.Add(m_refer.Rows[i]["CODE"].ToString());
                    flags.Add(isChecked ? "1" : "0");
                    if (isChecked)
                        names.Add(m_refer.Rows[i]["NAME"].ToString());
                }
                result = service.Service.SaveRefers(connection, Parameters(property), property["DICT_CODE"].ToString(),
                                                    codes.ToArray(), flags.ToArray(), string.Join(", ", names.ToArray()));
            }
            else
            {
                result = service.Service.SaveSimpleParamValue(connection, Parameters(property), m_value.Text);
            }
            if (!CommonUtils.ShowErrMsg(result, "Ошибка сохранения настройки. "))
                ShowProperty();
        }

        private void m_reset_Click(object sender, EventArgs e)
        {
            DataRow property = SelectedProperty();
            ServerGetResult service = GetService();
            if (property == null || service == null)
                return;
            // One handler serves both reset buttons, and the sender tells them apart. Only
            // resetting for all users asks for confirmation.
            bool all = sender == m_resetAll;
            if (all && MessageBox.Show("Сбросить значения настройки всех пользователей к общему?", "Внимание",
                                       MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            ServerQueryResult result = all
                ? service.Service.ResetPropertyForAll(SmartClientSettings.ConnectionString, Parameters(property))
                : service.Service.ResetPropertyValue(SmartClientSettings.ConnectionString, Parameters(property));
            if (!CommonUtils.ShowErrMsg(result, "Ошибка сброса настройки. "))
                ShowProperty();
        }

        #endregion

        #region Закрытые методы

        private static ServerGetResult GetService()
        {
            ServerGetResult service = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
            // Returns null after showing the error, so callers simply stop.
            return CommonUtils.ShowErrMsg(service, "Ошибка соединения с сервисом. ") ? null : service;
        }

        /// <summary>
        /// Идентификатор выбранного пользователя, "NULL" - общие значения
        /// </summary>
        private string CurrentUid
        {
            get { return m_userCombo.SelectedIndex > 0 ? m_users.CurrentUid : "NULL"; }
        }

        /// <summary>
        /// Параметры вызова сервиса: код документа, код свойства, пользователь
        /// </summary>
        private string[] Parameters(DataRow property)
        {
            // The service calls take these in this order: document code, property code, user id.
            return new string[] { m_docCode, property["CODE"].ToString(), CurrentUid };
        }

        private DataRow SelectedProperty()
        {
            return m_tree.SelectedNode == null ? null : m_tree.SelectedNode.Tag as DataRow;
        }

        /// <summary>
        /// Each call scans all rows for children of parentUid and recurses into each child's UID. A
        /// null parentUid is compared with DBNull.Value to find the roots. Equals on the boxed
        /// values compares them by value, so UIDs of the same type match.
        /// </summary>
        private void BuildTree(object parentUid, TreeNodesCollection nodes)
        {
            foreach (DataRow row in m_settings.Rows)
            {
                if (!Equals(row["PARENT_UID"], parentUid ?? DBNull.Value))
                    continue;
                UltraTreeNode node = nodes.Add(row["CODE"].ToString(), row["NAME"].ToString());
                node.Tag = row;
                BuildTree(row["UID"], node.Nodes);
            }
        }

        /// <summary>
        /// Показывает значение выбранного свойства для выбранного пользователя
        /// </summary>
        private void ShowProperty()
        {
            DataRow property = SelectedProperty();
            // No selection gives type 0, which hides all three editors and disables the buttons.
            int type = property == null ? 0 : (int)property["TYPE"];
            m_value.Visible = type == TYPE_SIMPLE;
            m_referList.Visible = type == TYPE_REFER;
            m_grid.Visible = type == TYPE_AUTOMAT || type == TYPE_FORMAT;
            m_save.Enabled = m_reset.Enabled = m_resetAll.Enabled = type == TYPE_SIMPLE || type == TYPE_REFER;
            m_info.Text = "";
            // The service is contacted only when a property is selected.
            ServerGetResult service = type == 0 ? null : GetService();
            if (service == null)
                return;

            string connection = SmartClientSettings.ConnectionString;
            string code = property["CODE"].ToString();
            ServerQueryResult result;
            switch (type)
            {
                case TYPE_SIMPLE:
                    // The call returns the values of all the document's properties, and the loop
                    // keeps the row with this code. The text is cleared first, so a property
                    // without a row shows empty. The info line reports whether the user has an own
                    // value and how many users do.
                    result = service.Service.GetSettingsProperties(connection, m_docCode, CurrentUid, m_users.GetUidArray());
                    if (CommonUtils.ShowErrMsg(result, "Ошибка получения значения настройки. "))
                        return;
                    m_value.Text = "";
                    foreach (DataRow value in Utils.UnPackData<DataSet>(result.Data as byte[]).Tables[0].Rows)
                    {
                        if (value["CODE"].ToString() != code)
                            continue;
                        m_value.Text = value["DISPLAY_VALUE"].ToString();
                        m_info.Text = string.Format("Свое значение: {0}. Пользователей со своим значением: {1}",
                                                    Convert.ToBoolean(value["OWN"]) ? "да" : "нет", value["OWN_COUNT"]);
                    }
                    break;
                case TYPE_REFER:
                    result = service.Service.GetReferData(connection, Parameters(property));
                    if (CommonUtils.ShowErrMsg(result, "Ошибка получения списка настройки. "))
                        return;
                    // Kept for Save, which reads codes and names by the same index as the list
                    // items.
                    m_refer = Utils.UnPackData<DataSet>(result.Data as byte[]).Tables[0];
                    m_referList.Items.Clear();
                    foreach (DataRow row in m_refer.Rows)
                        m_referList.Items.Add(string.Format("{0} {1}", row["CODE"], row["NAME"]), Convert.ToBoolean(row["CHECKED"]));
                    break;
                default:
                    // Automats are loaded per document and property; formats also depend on the
                    // selected user.
                    result = type == TYPE_AUTOMAT
                        ? service.Service.GetOperationData(connection, m_docCode, code)
                        : service.Service.GetFmtData(connection, m_docCode, code, CurrentUid);
                    if (CommonUtils.ShowErrMsg(result, "Ошибка получения данных настройки. "))
                        return;
                    m_grid.DataSource = Utils.UnPackData<DataSet>(result.Data as byte[]).Tables[0];
                    break;
            }
        }

        /// <summary>
        /// The text box, checked list and grid share one area, so only one of them is visible at a
        /// time. The closing ShowProperty call hides all three and disables the buttons until a
        /// property is selected, without contacting the service.
        /// </summary>
        private void InitializeComponent()
        {
            m_userCombo = new ComboBox();
            m_tree = new UltraTree();
            m_info = new Label();
            m_value = new TextBox();
            m_referList = new CheckedListBox();
            m_grid = new UltraGrid();
            m_save = new Button();
            m_reset = new Button();
            m_resetAll = new Button();
            m_close = new Button();
            SuspendLayout();

            Label userLabel = new Label();
            userLabel.Text = "Пользователь:";
            userLabel.SetBounds(8, 11, 100, 18);
            m_userCombo.SetBounds(112, 8, 240, 21);
            m_userCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            m_userCombo.SelectedIndexChanged += m_userCombo_SelectedIndexChanged;

            m_tree.SetBounds(8, 36, 260, 360);
            m_tree.HideSelection = false;
            m_tree.AfterSelect += m_tree_AfterSelect;

            m_info.SetBounds(276, 36, 436, 36);
            m_value.SetBounds(276, 76, 436, 20);
            m_referList.SetBounds(276, 76, 436, 320);
            m_referList.CheckOnClick = true;
            m_grid.SetBounds(276, 76, 436, 320);

            m_save.Text = "Сохранить";
            m_save.SetBounds(276, 404, 100, 24);
            m_save.Click += m_save_Click;
            m_reset.Text = "Сбросить";
            m_reset.SetBounds(382, 404, 100, 24);
            m_reset.Click += m_reset_Click;
            m_resetAll.Text = "Сбросить для всех";
            m_resetAll.SetBounds(488, 404, 120, 24);
            m_resetAll.Click += m_reset_Click;
            m_close.Text = "Закрыть";
            m_close.SetBounds(614, 404, 98, 24);
            m_close.DialogResult = DialogResult.Cancel;

            Text = "Настройки документа";
            ClientSize = new Size(720, 436);
            Controls.AddRange(new Control[] { userLabel, m_userCombo, m_tree, m_info, m_value, m_referList, m_grid, m_save, m_reset, m_resetAll, m_close });
            CancelButton = m_close;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
            ShowProperty();
        }

        #endregion
    }
}
