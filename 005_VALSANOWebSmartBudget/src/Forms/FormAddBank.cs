/*
 * Edits one bank record held in a Hashtable keyed by column name. On load, each of the five bank
 * columns found in the row fills its text editor and gets a length limit; a column missing from
 * the row disables its editor and is logged as an error. Clicking OK copies the edited text back,
 * only for the columns the row contained, into a new table exposed as Result. The constructor
 * calls LoadPosition and closing calls SaveBounds.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Infragistics.Win.Misc;
using Infragistics.Win.UltraWinEditors;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Forms {
    public class FormAddBank : BoundsStorableForm {
        private System.ComponentModel.IContainer components;
        private UltraTextEditor bicText;
        private UltraLabel ulBic;
        private UltraButton ubOK;
        private UltraTextEditor bankText;
        private UltraLabel ultraLabel1;
        private UltraTextEditor corrText;
        private UltraLabel ultraLabel2;
        private UltraButton cancelButton;
        private UltraTextEditor sbankText;
        private UltraLabel ultraLabel3;
        private UltraTextEditor cityText;
        private UltraLabel ultraLabel4;
        /// <summary>
        /// Source row; its keys decide both which editors are enabled on load and which keys Result
        /// receives.
        /// </summary>
        private readonly Hashtable m_rowData;
        /// <summary>
        /// May be null, in which case every field uses the default length passed to GetMaxLength.
        /// </summary>
        private readonly Dictionary m_info;
        /// <summary>
        /// Stays null until OK is clicked, so after Cancel, Result is null.
        /// </summary>
        private Hashtable m_result;

        protected override void Dispose(bool disposing) {
            if(disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance3 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance4 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance5 = new Infragistics.Win.Appearance();
            this.bicText = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ulBic = new Infragistics.Win.Misc.UltraLabel();
            this.ubOK = new Infragistics.Win.Misc.UltraButton();
            this.bankText = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel1 = new Infragistics.Win.Misc.UltraLabel();
            this.corrText = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel2 = new Infragistics.Win.Misc.UltraLabel();
            this.cancelButton = new Infragistics.Win.Misc.UltraButton();
            this.sbankText = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel3 = new Infragistics.Win.Misc.UltraLabel();
            this.cityText = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel4 = new Infragistics.Win.Misc.UltraLabel();
            ((System.ComponentModel.ISupportInitialize)(this.bicText)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bankText)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.corrText)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.sbankText)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cityText)).BeginInit();
            this.SuspendLayout();
            // 
            // bicText
            // 
            appearance1.BackColor = System.Drawing.Color.White;
            appearance1.BorderColor = System.Drawing.Color.SlateGray;
            appearance1.BorderColor2 = System.Drawing.Color.Transparent;
            this.bicText.Appearance = appearance1;
            this.bicText.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.Office2007;
            this.bicText.Location = new System.Drawing.Point(76, 10);
            this.bicText.MaxLength = 0;
            this.bicText.Name = "bicText";
            this.bicText.ShowOverflowIndicator = true;
            this.bicText.Size = new System.Drawing.Size(105, 21);
            this.bicText.TabIndex = 0;
            // 
            // ulBic
            // 
            this.ulBic.Location = new System.Drawing.Point(12, 13);
            this.ulBic.Name = "ulBic";
            this.ulBic.Size = new System.Drawing.Size(82, 23);
            this.ulBic.TabIndex = 7;
            this.ulBic.Text = "БИК";
            // 
            // ubOK
            // 
            this.ubOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ubOK.ButtonStyle = Infragistics.Win.UIElementButtonStyle.Office2007CommandButton;
            this.ubOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ubOK.Location = new System.Drawing.Point(134, 157);
            this.ubOK.Name = "ubOK";
            this.ubOK.Size = new System.Drawing.Size(75, 23);
            this.ubOK.TabIndex = 5;
            this.ubOK.TabStop = false;
            this.ubOK.Text = "&OK";
            this.ubOK.Click += new System.EventHandler(this.ubOK_Click);
            // 
            // bankText
            // 
            appearance2.BackColor = System.Drawing.Color.White;
            appearance2.BorderColor = System.Drawing.Color.SlateGray;
            appearance2.BorderColor2 = System.Drawing.Color.Transparent;
            this.bankText.Appearance = appearance2;
            this.bankText.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.Office2007;
            this.bankText.Location = new System.Drawing.Point(76, 70);
            this.bankText.MaxLength = 0;
            this.bankText.Name = "bankText";
            this.bankText.ShowOverflowIndicator = true;
            this.bankText.Size = new System.Drawing.Size(213, 21);
            this.bankText.TabIndex = 2;
            // 
            // ultraLabel1
            // 
            this.ultraLabel1.Location = new System.Drawing.Point(12, 72);
            this.ultraLabel1.Name = "ultraLabel1";
            this.ultraLabel1.Size = new System.Drawing.Size(46, 23);
            this.ultraLabel1.TabIndex = 13;
            this.ultraLabel1.Text = "Банк";
            // 
            // corrText
            // 
            appearance3.BackColor = System.Drawing.Color.White;
            appearance3.BorderColor = System.Drawing.Color.SlateGray;
            appearance3.BorderColor2 = System.Drawing.Color.Transparent;
            this.corrText.Appearance = appearance3;
            this.corrText.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.Office2007;
            this.corrText.Location = new System.Drawing.Point(76, 124);
            this.corrText.MaxLength = 0;
            this.corrText.Name = "corrText";
            this.corrText.ShowOverflowIndicator = true;
            this.corrText.Size = new System.Drawing.Size(212, 21);
            this.corrText.TabIndex = 4;
            // 
            // ultraLabel2
            // 
            this.ultraLabel2.Location = new System.Drawing.Point(13, 127);
            this.ultraLabel2.Name = "ultraLabel2";
            this.ultraLabel2.Size = new System.Drawing.Size(59, 23);
            this.ultraLabel2.TabIndex = 15;
            this.ultraLabel2.Text = "Корр счет";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.ButtonStyle = Infragistics.Win.UIElementButtonStyle.Office2007CommandButton;
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(215, 157);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 6;
            this.cancelButton.TabStop = false;
            this.cancelButton.Text = "О&тмена";
            // 
            // sbankText
            // 
            appearance4.BackColor = System.Drawing.Color.White;
            appearance4.BorderColor = System.Drawing.Color.SlateGray;
            appearance4.BorderColor2 = System.Drawing.Color.Transparent;
            this.sbankText.Appearance = appearance4;
            this.sbankText.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.Office2007;
            this.sbankText.Location = new System.Drawing.Point(76, 42);
            this.sbankText.MaxLength = 0;
            this.sbankText.Name = "sbankText";
            this.sbankText.ShowOverflowIndicator = true;
            this.sbankText.Size = new System.Drawing.Size(213, 21);
            this.sbankText.TabIndex = 1;
            // 
            // ultraLabel3
            // 
            this.ultraLabel3.Location = new System.Drawing.Point(11, 35);
            this.ultraLabel3.Name = "ultraLabel3";
            this.ultraLabel3.Size = new System.Drawing.Size(58, 28);
            this.ultraLabel3.TabIndex = 18;
            this.ultraLabel3.Text = "Кр. наим. банка";
            // 
            // cityText
            // 
            appearance5.BackColor = System.Drawing.Color.White;
            appearance5.BorderColor = System.Drawing.Color.SlateGray;
            appearance5.BorderColor2 = System.Drawing.Color.Transparent;
            this.cityText.Appearance = appearance5;
            this.cityText.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.Office2007;
            this.cityText.Location = new System.Drawing.Point(76, 97);
            this.cityText.MaxLength = 0;
            this.cityText.Name = "cityText";
            this.cityText.ShowOverflowIndicator = true;
            this.cityText.Size = new System.Drawing.Size(213, 21);
            this.cityText.TabIndex = 3;
            // 
            // ultraLabel4
            // 
            this.ultraLabel4.Location = new System.Drawing.Point(12, 100);
            this.ultraLabel4.Name = "ultraLabel4";
            this.ultraLabel4.Size = new System.Drawing.Size(46, 23);
            this.ultraLabel4.TabIndex = 20;
            this.ultraLabel4.Text = "Город";
            // 
            // FormAddBank
            // 
            this.AcceptButton = this.ubOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(298, 192);
            this.Controls.Add(this.cityText);
            this.Controls.Add(this.ultraLabel4);
            this.Controls.Add(this.sbankText);
            this.Controls.Add(this.ultraLabel3);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.corrText);
            this.Controls.Add(this.ultraLabel2);
            this.Controls.Add(this.bankText);
            this.Controls.Add(this.ultraLabel1);
            this.Controls.Add(this.ubOK);
            this.Controls.Add(this.bicText);
            this.Controls.Add(this.ulBic);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.KeyPreview = true;
            this.Name = "FormAddBank";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormAddBank_FormClosing);
            this.Load += new System.EventHandler(this.FormAddBank_Load);
            ((System.ComponentModel.ISupportInitialize)(this.bicText)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bankText)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.corrText)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.sbankText)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cityText)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public Hashtable Result { get { return m_result; } }

        /// <summary>
        /// rowData is required, while info may be null.
        /// </summary>
        public FormAddBank(Hashtable rowData, Dictionary info) {
            if(rowData == null) {
                throw new ArgumentNullException("rowData", "Не указан ряд для редактирования");
            }

            InitializeComponent();
            m_rowData = rowData;
            m_info = info;
            LoadPosition();
        }

        /// <summary>
        /// Uses the limit from m_info unless m_info is null or reports a negative value; for
        /// example, GetMaxLength("CITY", 100) returns 100 when m_info returns -1, but returns 0
        /// when m_info returns 0.
        /// </summary>
        private int GetMaxLength(string field, int defaultVal) {
            if(m_info == null) {
                return defaultVal;
            }
            int val = m_info.GetMaxLength(field);
            if(val < 0) {
                val = defaultVal;
            }
            return val;
        }

        private void FormAddBank_Load(object sender, EventArgs e) {
            ClientLogger.Debug("Открываем форму добавления локальной записи банка");

            if(m_rowData.ContainsKey("CBANK")) {
                bicText.MaxLength = GetMaxLength("CBANK", 9);
                // Each present column's value must be non-null, since ToString is called on it
                // directly.
                bicText.Text = m_rowData["CBANK"].ToString();
            } else {
                ClientLogger.Error("Не найден столбец CBANK");
                bicText.Enabled = false;
            }

            if(m_rowData.ContainsKey("BANK_NAME")) {
                bankText.MaxLength = GetMaxLength("BANK_NAME", 20);
                bankText.Text = m_rowData["BANK_NAME"].ToString();
            } else {
                ClientLogger.Error("Не найден столбец BANK_NAME");
                bankText.Enabled = false;
            }

            if(m_rowData.ContainsKey("BANK_SNAME")) {
                sbankText.MaxLength = GetMaxLength("BANK_SNAME", 20);
                sbankText.Text = m_rowData["BANK_SNAME"].ToString();
            } else {
                ClientLogger.Error("Не найден столбец BANK_SNAME");
                sbankText.Enabled = false;
            }

            if(m_rowData.ContainsKey("CITY")) {
                cityText.MaxLength = GetMaxLength("CITY", 100);
                cityText.Text = m_rowData["CITY"].ToString();
            } else {
                ClientLogger.Error("Не найден столбец CITY");
                cityText.Enabled = false;
            }

            if(m_rowData.ContainsKey("VALSANO")) {
                corrText.MaxLength = GetMaxLength("VALSANO", 20);
                corrText.Text = m_rowData["VALSANO"].ToString();
            } else {
                ClientLogger.Error("Не найден столбец VALSANO");
                corrText.Enabled = false;
            }
        }

        private void ubOK_Click(object sender, EventArgs e) {
            // A fresh table is built on every click, and the button's DialogResult of OK then
            // closes the dialog after this handler runs.
            m_result = new Hashtable();

            // Keys absent from the row are left out of Result rather than set to empty strings.
            if(m_rowData.ContainsKey("CBANK")) {
                m_result["CBANK"] = bicText.Text;
            }

            if(m_rowData.ContainsKey("BANK_NAME")) {
                m_result["BANK_NAME"] = bankText.Text;
            }

            if(m_rowData.ContainsKey("BANK_SNAME")) {
                m_result["BANK_SNAME"] = sbankText.Text;
            }

            if(m_rowData.ContainsKey("CITY")) {
                m_result["CITY"] = cityText.Text;
            }

            if(m_rowData.ContainsKey("VALSANO")) {
                m_result["VALSANO"] = corrText.Text;
            }
        }

        private void FormAddBank_FormClosing(object sender, FormClosingEventArgs e) {
            // Runs on every close, whether by OK, Cancel or the window's close box.
            SaveBounds();
        }
    }
}
