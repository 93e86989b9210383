/*
 * Shows a small dialog for picking the budget account and its correspondent account for one alias
 * row of a caller's document, and writes the choice back into that row. On load it reads baccount
 * and bcorr from row 0 of the alias table. If either is blank, it looks both up in the
 * DICTIONARY_ACCOUNT dictionary, using the account shown in the caller's control. One
 * BackgroundWorker runs the steps in turn: that lookup, then building a document from the
 * FORM_BUDGET_MODE schema, whose completion draws the form and fills its two controls through
 * their dictionaries. Saving copies both control values back to the caller's row before the form
 * closes.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.ComponentModel;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Forms
{
    public class FormBudgetMode : Classes.BoundsStorableForm
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// One worker is reused for both background steps, so each step attaches its handlers just
        /// before it starts.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bwGetData;
        private Infragistics.Win.UltraWinStatusBar.UltraStatusBar statusBar;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsManager utm;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea _FormBudgetMode_Toolbars_Dock_Area_Left;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea _FormBudgetMode_Toolbars_Dock_Area_Right;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea _FormBudgetMode_Toolbars_Dock_Area_Top;
        private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea _FormBudgetMode_Toolbars_Dock_Area_Bottom;
        private System.Windows.Forms.Panel docPanel;
        private Infragistics.Win.UltraWinToolTip.UltraToolTipManager ultraToolTipManager;

        /// <summary>
        /// The caller's document; it is read on load and written to on save.
        /// </summary>
        private readonly Document m_budgetDocument;
        /// <summary>
        /// Документ счета бюджета
        /// </summary>
        private Document m_formDocument;
        /// <summary>
        /// Пустой вариант формы Счет и корр Счет
        /// </summary>
        private bool m_displayEmpty;
        /// <summary>
        /// Index into the caller's Data.Values.Tables; row 0 of that table holds baccount and
        /// bcorr.
        /// </summary>
        private readonly int m_aliasNum = -1;
        /// <summary>
        /// Code of the caller's control showing the account; a trailing "_h" is removed on load.
        /// </summary>
        private string m_code = "";
        /// <summary>
        /// Идентификатор Счета бюджета
        /// </summary>
        private string m_baccount = "";
        /// <summary>
        /// Идентификатор Корр Счета бюджета
        /// </summary>
        private string m_bcorr = "";
        /// <summary>
        /// Строка статуса
        /// </summary>
        private readonly StatusBarManager m_statusmanager;
        /// <summary>
        /// Set to Canceled only when CreateDocument gets no manager, which makes the completion
        /// handler close the form without an error message.
        /// </summary>
        private OperationResult m_operationResult;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Tool keys "saveTool" and "quitTool" set here must match the cases in utm_ToolClick.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            Infragistics.Win.UltraWinStatusBar.UltraStatusPanel statusPanel = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
            Infragistics.Win.UltraWinStatusBar.UltraStatusPanel progressPanel = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
            Infragistics.Win.UltraWinStatusBar.UltraStatusPanel periodPanel = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
            Infragistics.Win.UltraWinToolbars.UltraToolbar mainToolbar = new Infragistics.Win.UltraWinToolbars.UltraToolbar("mainToolbar");
            Infragistics.Win.UltraWinToolbars.ButtonTool toolbarSaveTool = new Infragistics.Win.UltraWinToolbars.ButtonTool("saveTool");
            Infragistics.Win.UltraWinToolbars.ButtonTool toolbarQuitTool = new Infragistics.Win.UltraWinToolbars.ButtonTool("quitTool");
            Infragistics.Win.UltraWinToolbars.ButtonTool saveTool = new Infragistics.Win.UltraWinToolbars.ButtonTool("saveTool");
            Infragistics.Win.Appearance saveAppearance = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool quitTool = new Infragistics.Win.UltraWinToolbars.ButtonTool("quitTool");
            Infragistics.Win.Appearance quitAppearance = new Infragistics.Win.Appearance();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormBudgetMode));
            this.bwGetData = new System.ComponentModel.BackgroundWorker();
            this.statusBar = new Infragistics.Win.UltraWinStatusBar.UltraStatusBar();
            this.utm = new Infragistics.Win.UltraWinToolbars.UltraToolbarsManager(this.components);
            this._FormBudgetMode_Toolbars_Dock_Area_Left = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this._FormBudgetMode_Toolbars_Dock_Area_Right = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this._FormBudgetMode_Toolbars_Dock_Area_Top = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this.docPanel = new System.Windows.Forms.Panel();
            this.ultraToolTipManager = new Infragistics.Win.UltraWinToolTip.UltraToolTipManager(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.utm)).BeginInit();
            this.SuspendLayout();
            // 
            // bwGetData
            // 
            this.bwGetData.WorkerSupportsCancellation = true;
            // 
            // statusBar
            // 
            this.statusBar.Location = new System.Drawing.Point(0, 243);
            this.statusBar.Name = "statusBar";
            statusPanel.Key = "status";
            statusPanel.SizingMode = Infragistics.Win.UltraWinStatusBar.PanelSizingMode.Automatic;
            statusPanel.WrapText = Infragistics.Win.DefaultableBoolean.False;
            progressPanel.Key = "progress";
            progressPanel.ProgressBarInfo.Label = "Кэширование";
            progressPanel.ProgressBarInfo.Maximum = 500;
            progressPanel.ProgressBarInfo.Value = 50;
            progressPanel.Style = Infragistics.Win.UltraWinStatusBar.PanelStyle.Progress;
            progressPanel.Width = 300;
            periodPanel.Key = "period";
            periodPanel.SizingMode = Infragistics.Win.UltraWinStatusBar.PanelSizingMode.Automatic;
            periodPanel.ToolTipText = "Расчетный период";
            periodPanel.WrapText = Infragistics.Win.DefaultableBoolean.False;
            this.statusBar.Panels.AddRange(new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel[] {
            statusPanel,
            progressPanel,
            periodPanel});
            this.statusBar.Size = new System.Drawing.Size(447, 23);
            this.statusBar.TabIndex = 31;
            this.statusBar.ViewStyle = Infragistics.Win.UltraWinStatusBar.ViewStyle.Office2003;
            // 
            // utm
            // 
            this.utm.DesignerFlags = 1;
            this.utm.DockWithinContainer = this;
            this.utm.LockToolbars = true;
            this.utm.ShowFullMenusDelay = 500;
            this.utm.Style = Infragistics.Win.UltraWinToolbars.ToolbarStyle.Office2003;
            mainToolbar.DockedColumn = 0;
            mainToolbar.DockedRow = 0;
            mainToolbar.Settings.AllowCustomize = Infragistics.Win.DefaultableBoolean.False;
            mainToolbar.Settings.AllowDockBottom = Infragistics.Win.DefaultableBoolean.False;
            mainToolbar.Settings.AllowDockLeft = Infragistics.Win.DefaultableBoolean.False;
            mainToolbar.Settings.AllowDockRight = Infragistics.Win.DefaultableBoolean.False;
            mainToolbar.Settings.AllowFloating = Infragistics.Win.DefaultableBoolean.False;
            mainToolbar.Settings.AllowHiding = Infragistics.Win.DefaultableBoolean.False;
            mainToolbar.Text = "mainToolbar";
            toolbarQuitTool.InstanceProps.IsFirstInGroup = true;
            mainToolbar.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            toolbarSaveTool,
            toolbarQuitTool});
            this.utm.Toolbars.AddRange(new Infragistics.Win.UltraWinToolbars.UltraToolbar[] {
            mainToolbar});
            saveAppearance.Image = global::KSCore.Properties.Resources.Save;
            saveTool.SharedProps.AppearancesSmall.Appearance = saveAppearance;
            saveTool.SharedProps.Caption = "Сохранить";
            quitAppearance.Image = global::KSCore.Properties.Resources.exit;
            quitTool.SharedProps.AppearancesSmall.Appearance = quitAppearance;
            quitTool.SharedProps.Caption = "Выход";
            this.utm.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            saveTool,
            quitTool});
            this.utm.ToolClick += new Infragistics.Win.UltraWinToolbars.ToolClickEventHandler(this.utm_ToolClick);
            // 
            // _FormBudgetMode_Toolbars_Dock_Area_Left
            // 
            this._FormBudgetMode_Toolbars_Dock_Area_Left.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._FormBudgetMode_Toolbars_Dock_Area_Left.BackColor = System.Drawing.Color.FromArgb(229, 229, 215);
            this._FormBudgetMode_Toolbars_Dock_Area_Left.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Left;
            this._FormBudgetMode_Toolbars_Dock_Area_Left.ForeColor = System.Drawing.SystemColors.ControlText;
            this._FormBudgetMode_Toolbars_Dock_Area_Left.Location = new System.Drawing.Point(0, 51);
            this._FormBudgetMode_Toolbars_Dock_Area_Left.Name = "_FormBudgetMode_Toolbars_Dock_Area_Left";
            this._FormBudgetMode_Toolbars_Dock_Area_Left.Size = new System.Drawing.Size(0, 192);
            this._FormBudgetMode_Toolbars_Dock_Area_Left.ToolbarsManager = this.utm;
            // 
            // _FormBudgetMode_Toolbars_Dock_Area_Right
            // 
            this._FormBudgetMode_Toolbars_Dock_Area_Right.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._FormBudgetMode_Toolbars_Dock_Area_Right.BackColor = System.Drawing.Color.FromArgb(229, 229, 215);
            this._FormBudgetMode_Toolbars_Dock_Area_Right.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Right;
            this._FormBudgetMode_Toolbars_Dock_Area_Right.ForeColor = System.Drawing.SystemColors.ControlText;
            this._FormBudgetMode_Toolbars_Dock_Area_Right.Location = new System.Drawing.Point(447, 51);
            this._FormBudgetMode_Toolbars_Dock_Area_Right.Name = "_FormBudgetMode_Toolbars_Dock_Area_Right";
            this._FormBudgetMode_Toolbars_Dock_Area_Right.Size = new System.Drawing.Size(0, 192);
            this._FormBudgetMode_Toolbars_Dock_Area_Right.ToolbarsManager = this.utm;
            // 
            // _FormBudgetMode_Toolbars_Dock_Area_Top
            // 
            this._FormBudgetMode_Toolbars_Dock_Area_Top.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._FormBudgetMode_Toolbars_Dock_Area_Top.BackColor = System.Drawing.Color.FromArgb(229, 229, 215);
            this._FormBudgetMode_Toolbars_Dock_Area_Top.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Top;
            this._FormBudgetMode_Toolbars_Dock_Area_Top.ForeColor = System.Drawing.SystemColors.ControlText;
            this._FormBudgetMode_Toolbars_Dock_Area_Top.Location = new System.Drawing.Point(0, 0);
            this._FormBudgetMode_Toolbars_Dock_Area_Top.Name = "_FormBudgetMode_Toolbars_Dock_Area_Top";
            this._FormBudgetMode_Toolbars_Dock_Area_Top.Size = new System.Drawing.Size(447, 51);
            this._FormBudgetMode_Toolbars_Dock_Area_Top.ToolbarsManager = this.utm;
            // 
            // _FormBudgetMode_Toolbars_Dock_Area_Bottom
            // 
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom.BackColor = System.Drawing.Color.FromArgb(229, 229, 215);
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Bottom;
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom.ForeColor = System.Drawing.SystemColors.ControlText;
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom.Location = new System.Drawing.Point(0, 243);
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom.Name = "_FormBudgetMode_Toolbars_Dock_Area_Bottom";
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom.Size = new System.Drawing.Size(447, 0);
            this._FormBudgetMode_Toolbars_Dock_Area_Bottom.ToolbarsManager = this.utm;
            // 
            // docPanel
            // 
            this.docPanel.Location = new System.Drawing.Point(0, 22);
            this.docPanel.Name = "docPanel";
            this.docPanel.Size = new System.Drawing.Size(447, 221);
            this.docPanel.TabIndex = 32;
            // 
            // ultraToolTipManager
            // 
            this.ultraToolTipManager.AutoPopDelay = 15000;
            this.ultraToolTipManager.ContainingControl = this;
            this.ultraToolTipManager.ToolTipImage = Infragistics.Win.ToolTipImage.Info;
            this.ultraToolTipManager.ToolTipTitle = "Информация";
            // 
            // FormBudgetMode
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(447, 266);
            this.Controls.Add(this.docPanel);
            this.Controls.Add(this._FormBudgetMode_Toolbars_Dock_Area_Left);
            this.Controls.Add(this._FormBudgetMode_Toolbars_Dock_Area_Right);
            this.Controls.Add(this._FormBudgetMode_Toolbars_Dock_Area_Top);
            this.Controls.Add(this._FormBudgetMode_Toolbars_Dock_Area_Bottom);
            this.Controls.Add(this.statusBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 100);
            this.Name = "FormBudgetMode";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Счет бюджета";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormBudgetMode_FormClosing);
            this.Load += new System.EventHandler(this.FormBudgetMode_Load);
            ((System.ComponentModel.ISupportInitialize)(this.utm)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="doc">Документ</param>
        /// <param name="controlCode">Код контрола</param>
        /// <param name="aliasNum">номер алиаса в документе</param>
        public FormBudgetMode(Document doc, string controlCode, string aliasNum)
        {
            ClientLogger.Debug("Создание экземпляра формы счет бюджета");
            if (doc == null)
            {
                throw new ArgumentNullException("doc", "Передан неинициализированный документ в форму редактирования счета бюджета");
            }
            InitializeComponent();
            LoadBounds();
            m_budgetDocument = doc;
            m_code = controlCode;
            // A non-numeric or negative value falls back to 1: "abc" or "-3" gives table index 1,
            // while "0" and "2" are kept as given.
            if (!int.TryParse(aliasNum, out m_aliasNum) || m_aliasNum < 0)
            {
                m_aliasNum = 1;
                ClientLogger.Error(string.Format("Неверное значение aliasNum {0}. Берем значение по умолчанию {1}.", aliasNum, m_aliasNum));
            }
            // IsBusy is handed to the status manager as a callback rather than as a value, so the
            // worker's state is read each time the callback is used.
            m_statusmanager = new StatusBarManager(statusBar, IsBusy);
        }

        /// <summary>
        /// Any failure, such as a missing table, no row 0 or a missing column, is logged and yields
        /// "", which the caller treats as "not set".
        /// </summary>
        private string GetAliasField(string field)
        {
            try
            {
                ClientLogger.Debug(string.Format("Получаем значение поля {0} из алиаса", field));
                return m_budgetDocument.Data.Values.Tables[m_aliasNum].Rows[0][field].ToString();
            }
            catch
            {
                ClientLogger.Warn(string.Format("Ошибка получения поля {0} из алиаса {1}.", field, m_aliasNum));
            }
            return "";
        }

        private void FormBudgetMode_Load(object sender, EventArgs e)
        {
            ClientLogger.Debug("Открытие формы счета бюджета");
            bool aliasHoldsValue = false;
            // Example: code "ACC_H" becomes "ACC" and the account is then taken from the control's
            // Value instead of its Text.
            if (m_code.ToLower().EndsWith("_h")) //если парам. Счет бюджета содержит в алиасе лишь значение, а не ключ (как например форму "Ручная проводка")
            {
                aliasHoldsValue = true;
                m_code = m_code.Substring(0, m_code.Length - 2);
            }
            IControl control = m_budgetDocument.Controls[m_code];
            // An empty code with no matching control is allowed and leads to the empty form; only
            // a non-empty code that finds no control aborts.
            if (!Misc.IsStringEmpty(m_code) && control == null)
            {
                MessageBox.Show("Ошибка получения ЭУ счета бюджета", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            m_baccount = GetAliasField("baccount");
            m_bcorr = GetAliasField("bcorr");

            // The dictionary lookup runs only when at least one of the two ids is missing from the
            // alias row.
            if (Misc.IsStringEmpty(m_baccount)
               || Misc.IsStringEmpty(m_bcorr))
            {
                string account = "";
                if (control != null && control.Value != null)
                {
                    if (aliasHoldsValue)
                    {
                        account = control.Value.ToString();
                    }
                    else
                    {
                        account = control.Text;
                    }
                }
                // With no account text or no control code, nothing can be looked up, so the form
                // is drawn unfilled and ShowDocument skips FillControl.
                m_displayEmpty = Misc.IsStringEmpty(account)
                    || Misc.IsStringEmpty(m_code);
                if (!m_displayEmpty)
                {
                    ClientLogger.Debug("Получаем из DICTIONARY_ACCOUNT значения baccount и bcorr");
                    // These handlers are removed again in GetBaccountBcorr_complete, so they do
                    // not run alongside CreateDocument on the next RunWorkerAsync.
                    bwGetData.DoWork += new DoWorkEventHandler(GetBaccountBcorr);
                    bwGetData.RunWorkerCompleted += new RunWorkerCompletedEventHandler(GetBaccountBcorr_complete);
                    bwGetData.RunWorkerAsync(account);
                    m_statusmanager.StartProgress("Подготовка запроса счета бюджета",false);
                    // Returning here defers GetDataAsync until the lookup completes; it is then
                    // called from GetBaccountBcorr_complete.
                    return;
                }
                ClientLogger.Debug("Так как baccount, bcorr и account не заданы отображаем не заполненную форму");
            }
            GetDataAsync();
        }

        private void GetDataAsync()
        {
            ClientLogger.Debug("Получаем данные счета бюджетаю Загружаем схему документа FORM_BUDGET_MODE");

            //загружаем схему документа
            DocumentSchema schema = DocumentSchema.PrepareSchema("FORM_BUDGET_MODE");
            // The schema and manager are prepared on the UI thread; only CreateDocument runs on
            // the worker.
            ObjectManager manager = ObjectManager.PrepareManager(schema);

            bwGetData.DoWork += CreateDocument;
            bwGetData.RunWorkerCompleted += CreateDocument_complete;
            bwGetData.RunWorkerAsync(manager);
            m_statusmanager.StartProgress("Получение данных счета бюджета",false);
        }

        /// <summary>
        /// Runs on the worker thread and overwrites m_baccount and m_bcorr with the first matching
        /// dictionary row; when the dictionary cannot be loaded or no row matches, the values read
        /// from the alias stay as they were.
        /// </summary>
        private void GetBaccountBcorr(object sender, DoWorkEventArgs e)
        {
            string account = e.Argument as string;
            Dictionary dic = new Dictionary("DICTIONARY_ACCOUNT");
            if (!dic.GetDictionary())
            {
                return;
            }
            // The account value is compared as text, so leading zeros, letters and separators stay.
            DataRow[] rows = dic.BindableView.Table.Select(string.Format("account='{0}'", account.Replace("'", "''")));
            try
            {
                if (rows.Length > 0)
                {
                    m_baccount = rows[0]["baccount"].ToString();
                    m_bcorr = rows[0]["bcorr"].ToString();
                }
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Ошибка определения baccount и bcorr account={0}", account), ex);
                m_baccount = "";
                m_bcorr = "";
            }
        }

        /// <summary>
        /// By the time RunWorkerCompleted fires the worker is no longer busy, so it can be started
        /// again for the document step.
        /// </summary>
        private void GetBaccountBcorr_complete(object sender, RunWorkerCompletedEventArgs e)
        {
            bwGetData.DoWork -= GetBaccountBcorr;
            bwGetData.RunWorkerCompleted -= GetBaccountBcorr_complete;
            GetDataAsync();
        }

        /// <summary>
        /// Создаем структуру данных для хранения значений контрола формы
        /// </summary>
        private static DataSet CreateDataset(IDocumentSchema docSchema, string valueTableName)
        {
            // Table order gives "alias" index 0, "hdr" index 1 and the value table index 2.
            DataSet valueSet = new DataSet();
            valueSet.Tables.Add("alias");
            valueSet.Tables.Add("hdr");
            DataTable valueTable = valueSet.Tables.Add(valueTableName);
            // заполняем наборы данных с редактируемыми значениями
            foreach (DataRow fieldrow in docSchema.EditFields.Rows)
            {
                string objCode = fieldrow["obj_code"].ToString().ToLower();
                // This writes into the schema's own EditFields rows, pointing every editable field
                // at the new value table.
                fieldrow["FIELD_ALIAS"] = valueTableName;
                valueTable.Columns.Add(fieldrow["FIELD_DATA"].ToString());
                // The two account controls get a second column for their key field besides the
                // data field, since a control can hold a key separate from its text.
                if (objCode == "column_doc_budg_account" || objCode == "column_doc_budg_ccorr")
                {
                    valueTable.Columns.Add(fieldrow["FIELD_KEY"].ToString());
                }
            }
            // One empty row is added so the drawn controls have row 0 to read and write.
            valueTable.Rows.Add(valueTable.NewRow());
            return valueSet;
        }

        /// <summary>
        /// Создание документа запроса счета бюджета
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CreateDocument(object sender, DoWorkEventArgs e)
        {
            try
            {
                
                ObjectManager manager = e.Argument as ObjectManager;
                if (manager == null)
                {
                    m_operationResult = OperationResult.Canceled;
                    e.Result = null;
                    return;
                }
                //удостоверяемся что схема документа загружена
                if (manager.GetManagedObject() == null)
                {
                    // A schema that cannot be loaded leaves m_operationResult unchanged, so the
                    // completion handler shows the error message.
                    e.Result = null;
                    return;
                }
                DocumentSchema schema = manager.ManagedObject as DocumentSchema;

                ClientLogger.Debug("Создаем ValuesSchema для FORM_BUDGET_MODE");
                schema.ValuesSchema = CreateDataset(schema, "valueTable");
                m_formDocument = new Document(schema, "0", null);
                e.Result = m_formDocument;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка получения списка контролов формы", ex);
                e.Result = null;
            }
        }

        /// <summary>
        /// Обработчик завершения создания документа запроса счета бюджета
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CreateDocument_complete(object sender, RunWorkerCompletedEventArgs e)
        {
            // Both a null result and an exception thrown inside DoWork end here and close the
            // form.
            if (e.Result == null || e.Error != null)
            {
                if (m_operationResult != OperationResult.Canceled)
                {
                    ClientLogger.Error("Невозможно отобразить форму счета бюджета e.Result == null");
                    MessageBox.Show("Ошибка получения данных счета бюджета", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    ClientLogger.Debug("Получение документа отменено. Просто закрываем форму.");
                }
                Close();
                return;
            }
            ClientLogger.Debug("Инициализируем и отображаем форму документа");
            ShowDocument();
        }

        private void ShowDocument()
        {
            m_formDocument.Draw(docPanel, ultraToolTipManager, true);
            Width = docPanel.Width;
            // With the designer sizes this is 22 + 221 + 23 + 30 = 296, though Draw may have
            // resized the panel first.
            Height = docPanel.Top + docPanel.Height + statusBar.Height + 30;
            if (m_displayEmpty)
            {
                return;
            }
            if (!Misc.IsStringEmpty(m_baccount))
            {
                // The account control's dictionary is filtered by BACCOUNT, and the correspondent
                // one by LINK.
                FillControl("column_doc_budg_account", m_formDocument.Controls, string.Format("BACCOUNT={0}", m_baccount));
            }
            else
            {
                ClientLogger.Debug("Поля для column_doc_budg_account не заполнены так как m_baccount не задано");
            }
            if (!Misc.IsStringEmpty(m_bcorr))
            {
                FillControl("column_doc_budg_ccorr", m_formDocument.Controls, string.Format("LINK={0}", m_bcorr));
            }
            else
            {
                ClientLogger.Debug("Поля для column_doc_budg_ccorr не заполнены так как m_bcorr не задано");
            }
        }

        /// <summary>
        /// Loads the control's dictionary with an extra filter, requires exactly one matching
        /// record, and spreads that record's values over the controls named in
        /// DictionaryColumnList.
        /// </summary>
        private void FillControl(string code, IControlsCollection controls, string filter)
        {
            try
            {
                IControl control = controls[code];
                if (control == null)
                {
                    ClientLogger.Debug("ЭУ не найден");
                    return;
                }

                if (Misc.IsStringEmpty(control.DictionaryCode))
                {
                    ClientLogger.Debug("Словарь для ЭУ не задан");
                    return;
                }

                ClientLogger.Debug(string.Format("Заполняем контрол {0}", code));

                // The filter is set only for this load and is cleared again on both the one-record
                // and the not-one-record paths.
                control.DictionaryAddParameter = filter;
                Dictionary dic = new Dictionary(control, "");
                if (!dic.GetDictionaryWithProgress())
                {
                    return;
                }
                dic.Filtered = true;
                if (dic.State != DictionaryState.ONE_RECORD)
                {
                    if (dic.State == DictionaryState.MULTI_RECORDS)
                    {
                        ClientLogger.Error(string.Format("Ошибка заполнения контрола.Обнаружено несколько возможных значений для контрола {0}, фильтр {1}",code,filter));
                    }
                    else
                    {
                        ClientLogger.Error(string.Format("Ошибка заполнения контрола.Не обнаружено ни одного значения для контрола {0}, фильтр {1}", code, filter));
                    }
                    control.DictionaryAddParameter = "";
                    return;
                }
                dic.Prepare();
                //восстанавливаем доп. параметр
                control.DictionaryAddParameter = "";

                if (dic.Values == null)
                {
                    return;
                }

                string[] cols = control.DictionaryColumnList.Split(new[] { ',' });
                if (cols.Length == 0)
                {
                    return;
                }

                // DictionaryColumnList and DictionaryFieldsList are comma lists paired by
                // position, and the index jj also picks dic.Values[jj].
                string[] fields = control.DictionaryFieldsList.Split(new[] { ',' });
                if (cols.Length != fields.Length)
                {
                    ClientLogger.Error(string.Format("Ошибка заполнения контрола.Число полей инициализации != числу ЭУ для контрола {0}", control.ObjCode));
                    return;
                }

                for (int jj = 0; jj < cols.Length; jj++)
                {
                    string value = cols[jj];
                    string[] parts = value.Split(new[] { '.' });
                    string alias;
                    int aliasNum;
                    // Entries look like "N.field" or "alias.field". Example: "1.account" uses the
                    // child table of Relations[0]; "0.account" uses the control's own alias. An
                    // entry without a dot throws at parts[1] and ends the loop through the catch.
                    if (int.TryParse(parts[0].Trim(), out aliasNum))
                    {
                        if (aliasNum > 0)
                        {
                            alias = m_formDocument.Data.Relations[aliasNum - 1].ChildTable;
                        }
                        else
                        {
                            alias = control.Alias;
                        }

                    }
                    else
                    {
                        alias = parts[0].Trim();
                    }
                    string fieldData = parts[1].Trim();
                    IControl target = m_formDocument.Controls.GetControl(alias, fieldData);
                    if (target != null)
                    {
                        // When the found control's FieldData matches the requested name exactly,
                        // ignoring case, the value goes to Text; otherwise it goes to Value.
                        if (target.FieldData.Equals(fieldData, StringComparison.InvariantCultureIgnoreCase))
                        {
                            target.Text = dic.Values[jj];
                        }
                        else
                        {
                            target.Value = dic.Values[jj];
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка заполнения контрола.", e);
            }
        }

        private bool IsBusy()
        {
            // Once the status bar is disposed this reports not busy, whatever the worker's state.
            if (statusBar == null || statusBar.IsDisposed)
            {
                return false;
            }
            return bwGetData.IsBusy;
        }

        private void utm_ToolClick(object sender, Infragistics.Win.UltraWinToolbars.ToolClickEventArgs e)
        {
            switch (e.Tool.Key)
            {
                case "saveTool":
                    // SaveBudgetMode does nothing while the worker is running, but the form is
                    // closed either way.
                    SaveBudgetMode();
                    Close();
                    break;
                case "quitTool":
                    Close();
                    break;
            }
        }

        /// <summary>
        /// Сохраняем счет и корр счет
        /// </summary>
        private void SaveBudgetMode()
        {
            if (bwGetData.IsBusy)
            {
                return;
            }
            ClientLogger.Debug("Сохраняем счет бюджета");
            try
            {
                // Each control is saved on its own, so a missing one is logged while the other is
                // still written. The stored value is the control's Value, not its Text, and null
                // becomes DBNull.
                IControl account = m_formDocument.Controls["column_doc_budg_account"];
                if (account != null)
                {
                    if (account.Value == null)
                    {
                        m_budgetDocument.Data.Values.Tables[m_aliasNum].Rows[0]["baccount"] = DBNull.Value;
                    }
                    else
                    {
                        m_budgetDocument.Data.Values.Tables[m_aliasNum].Rows[0]["baccount"] = account.Value.ToString();
                    }
                }
                else
                {
                    ClientLogger.Error("ЭУ column_doc_budg_account не найден");
                }
                IControl bcorr = m_formDocument.Controls["column_doc_budg_ccorr"];
                if (bcorr != null)
                {
                    if (bcorr.Value == null)
                    {
                        m_budgetDocument.Data.Values.Tables[m_aliasNum].Rows[0]["bcorr"] = DBNull.Value;
                    }
                    else
                    {
                        m_budgetDocument.Data.Values.Tables[m_aliasNum].Rows[0]["bcorr"] = bcorr.Value.ToString();
                    }
                }
                else
                {
                    ClientLogger.Error("ЭУ column_doc_budg_ccorr не найден");
                }

                ClientLogger.Debug("Счет бюджета сохранен успешно");
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка сохранения счета бюджета", e);
            }
            
        }

        private void FormBudgetMode_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Pairs with LoadBounds in the constructor.
            SaveBounds();
        }
    }
}
