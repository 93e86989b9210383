/*
 * A dialog for entering one correspondent: it fills text editors from a row hashtable and lets the
 * user edit them or pick a bank from a directory. On OK it copies the edited texts into a new
 * hashtable exposed as Result. Each field is controlled by whether its column key exists in the
 * input row. If the key is missing, the editor is disabled on load and the key is left out of
 * Result, so the input and output key sets always match. Max lengths come from an optional
 * Dictionary, with per-field defaults as fallback. Window position is loaded in the constructor
 * and bounds are saved on closing.
 */
namespace VALSANO.Web.SmartBudget.Forms
{
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Windows.Forms;

    using Classes;
    using KSBase;
    using KSPrimary;

    public class FormAddCorrespondent : BoundsStorableForm
	{
        #region Fields (12) 

        /// <summary>
        /// Input row keyed by column name. It is read twice: on load to fill and enable editors,
        /// and on OK to decide which keys Result gets.
        /// </summary>
        private readonly Hashtable m_rowData;
        /// <summary>
        /// Optional source of per-column max lengths. If it is null, GetMaxLength returns its
        /// defaults.
        /// </summary>
        private readonly Dictionary m_info;
        private System.ComponentModel.IContainer components;
        private Infragistics.Win.Misc.UltraButton ubOK;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_caccount;
        private Infragistics.Win.Misc.UltraLabel ulAccount;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_ccorr;
        private Infragistics.Win.Misc.UltraLabel ultraLabel1;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_corr_name;
        private Infragistics.Win.Misc.UltraLabel ultraLabel2;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_cbank;
        private Infragistics.Win.Misc.UltraLabel ultraLabel3;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_cppu;
        private Infragistics.Win.Misc.UltraLabel ultraLabel6;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_bank_name;
        private Infragistics.Win.Misc.UltraLabel ultraLabel7;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_ks;
        private Infragistics.Win.Misc.UltraLabel ultraLabel8;
        private Infragistics.Win.Misc.UltraButton bankButton;
        private Infragistics.Win.Misc.UltraButton cancelButton;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_corr_sname;
        private Infragistics.Win.Misc.UltraLabel ultraLabel4;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor ute_bank_sname;
        private Infragistics.Win.Misc.UltraLabel ultraLabel5;
        /// <summary>
        /// Stays null until OK is clicked, then holds one text value per key present in m_rowData.
        /// </summary>
        private Hashtable m_result;
        #endregion Fields 

        #region Properties (1) 

        /// <summary>
        /// Null if the dialog closes without OK, so callers must check it before reading keys.
        /// </summary>
        public Hashtable Result
        {
            get { return m_result; }
        }

        #endregion Properties 

        #region Constructors (1) 

        public FormAddCorrespondent(Hashtable rowData, Dictionary info)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			m_rowData = rowData;
			m_info = info;
            // Restores the stored window position; it pairs with SaveBounds in the FormClosing
            // handler.
            LoadPosition();
		}

        #endregion Constructors 

        #region Methods (7) 

        // Private Methods (7) 

        private int GetMaxLength(string field, int defaultVal)
        {
            if (m_info == null)        
                return defaultVal;
            // A negative length from m_info means unknown and falls back to the default. For
            // example, -1 for CCORR gives 10, while 0 or any positive value is kept as returned.
            int result = m_info.GetMaxLength(field);
            if (result < 0)
                result = defaultVal;
            return result;            
        }

        private void FormAddCorresponrent_Load(object sender, EventArgs e)
        {
            // Each block below follows the same pattern: if the key is present, set MaxLength and
            // fill the editor; otherwise log the missing column and disable the editor. The
            // designer MaxLength values (e.g. 13 for ute_ccorr, 160 for ute_corr_name) are
            // overwritten whenever the key exists.
            ClientLogger.Debug("Открываем форму добавления локального корреспондента");
            // Номер счета
            if (m_rowData.ContainsKey("CACCOUNT"))
            {
                ute_caccount.MaxLength = GetMaxLength("CACCOUNT", 20);
                // The value for a present key must be non-null, since ToString is called on it
                // directly.
                ute_caccount.Text = m_rowData["CACCOUNT"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец CACCOUNT");
                // A disabled editor still exists, but SaveCorrData skips its key because the same
                // ContainsKey test is repeated there.
                ute_caccount.Enabled = false;
            }
            // ИНН
            if (m_rowData.ContainsKey("CCORR"))
            {
                ute_ccorr.MaxLength = GetMaxLength("CCORR", 10);
                ute_ccorr.Text = m_rowData["CCORR"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец CCORR");
                ute_ccorr.Enabled = false;
            }
            // Корреспондент
            if (m_rowData.ContainsKey("CORR_NAME"))
            {
                ute_corr_name.MaxLength = GetMaxLength("CORR_NAME", 250);
                ute_corr_name.Text = m_rowData["CORR_NAME"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец CORR_NAME");
                ute_corr_name.Enabled = false;
            }
            // Корреспондент кратко
            if (m_rowData.ContainsKey("CORR_SNAME"))
            {
                ute_corr_sname.MaxLength = GetMaxLength("CORR_SNAME", 45);
                ute_corr_sname.Text = m_rowData["CORR_SNAME"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец CORR_SNAME");
                ute_corr_sname.Enabled = false;
            }
            
            // БИК
            if (m_rowData.ContainsKey("CBANK"))
            {
                ute_cbank.MaxLength = GetMaxLength("CBANK", 9);
                ute_cbank.Text = m_rowData["CBANK"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец CBANK");
                ute_cbank.Enabled = false;
            }
            // КПП
            if (m_rowData.ContainsKey("CPPU"))
            {
                ute_cppu.MaxLength = GetMaxLength("CPPU", 9);
                ute_cppu.Text = m_rowData["CPPU"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец CPPU");
                ute_cppu.Enabled = false;
            }
            // Банк
            if (m_rowData.ContainsKey("BANK_NAME"))
            {
                ute_bank_name.MaxLength = GetMaxLength("BANK_NAME", 250);
                ute_bank_name.Text = m_rowData["BANK_NAME"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец BANK_NAME");
                ute_bank_name.Enabled = false;
                // The bank picker also writes BANK_NAME, so the picker button is disabled along
                // with the name field.
                bankButton.Enabled = false;
            }
            // Кратко Банк
            if (m_rowData.ContainsKey("BANK_SNAME"))
            {
                ute_bank_sname.MaxLength = GetMaxLength("BANK_SNAME", 45);
                ute_bank_sname.Text = m_rowData["BANK_SNAME"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец BANK_SNAME");
                ute_bank_sname.Enabled = false;
            }
            // Корр. счет
            if (m_rowData.ContainsKey("VALSANO"))
            {
                ute_ks.MaxLength = GetMaxLength("VALSANO", 20);
                ute_ks.Text = m_rowData["VALSANO"].ToString();
            }
            else
            {
                ClientLogger.Error("Не найден столбец VALSANO");
                ute_ks.Enabled = false;
            }
        }

        private void ubOK_Click(object sender, EventArgs e)
        {
            SaveCorrData();            
        }

        private void SaveCorrData()
        {
            // Builds a fresh table on every OK click, so texts are taken as typed, untrimmed, at
            // that moment, and the key set always mirrors m_rowData.
            m_result = new Hashtable();
            // Номер счета
            if (m_rowData.ContainsKey("CACCOUNT"))
                m_result.Add("CACCOUNT", ute_caccount.Text);
            // ИНН
            if (m_rowData.ContainsKey("CCORR"))
                m_result.Add("CCORR", ute_ccorr.Text);
            // Корреспондент
            if (m_rowData.ContainsKey("CORR_NAME"))
                m_result.Add("CORR_NAME", ute_corr_name.Text);
            // Корреспондент кратко
            if (m_rowData.ContainsKey("CORR_SNAME"))
                m_result.Add("CORR_SNAME", ute_corr_sname.Text);
            // БИК
            if (m_rowData.ContainsKey("CBANK"))
                m_result.Add("CBANK", ute_cbank.Text);
            // КПП
            if (m_rowData.ContainsKey("CPPU"))
                m_result.Add("CPPU", ute_cppu.Text);
            // Банк
            if (m_rowData.ContainsKey("BANK_NAME"))
                m_result.Add("BANK_NAME", ute_bank_name.Text);
            // Кратко Банк
            if (m_rowData.ContainsKey("BANK_SNAME"))
                m_result.Add("BANK_SNAME", ute_bank_sname.Text);
            // Корр. счет
            if (m_rowData.ContainsKey("VALSANO"))
                m_result.Add("VALSANO", ute_ks.Text);
        }

        private void FormAddCorrespondent_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Saves the window bounds on every close, whether by OK, Cancel or the window frame.
            SaveBounds();
        }

        /// <summary>
        /// Runs the bank directory picker and copies the chosen bank into the bank fields. Values
        /// is read by position in FieldList order: 0 BANK_NAME, 1 CBANK, 2 VALSANO, 3 BANK_SNAME,
        /// 4 CITY, so reordering FieldList shifts every index below.
        /// </summary>
        private void bankButton_Click(object sender, EventArgs e)
        {
            // FieldList fixes the column order of Values, which the indices below depend on.
            Dictionary banks = new Dictionary("DICTIONARY_BANK");
            banks.FieldList = new string[]{"BANK_NAME", "CBANK", "VALSANO", "BANK_SNAME", "CITY"};
            // If loading the directory fails, the editors are left untouched.
            if (banks.GetDictionaryWithProgress())
            {
                banks.MarkerEnabled = false;
                banks.Show();
                // Values stays null when no bank is chosen, so the current texts remain.
                if (banks.Values != null)
                {
                    ute_bank_name.Text = banks.Values[0].Trim();
                    // The trimmed city is written back into Values, so the EndsWith test and the
                    // Format call below both use the trimmed form.
                    banks.Values[4] = banks.Values[4].Trim();
                    // The city is appended only when the name is non-empty and does not already
                    // end with it. For example, name "Bank" with city "X" gives "Bank X", while
                    // "Bank X" stays unchanged. An empty city never appends, because EndsWith("")
                    // is true.
                    if ((!Misc.IsStringEmpty(ute_bank_name.Text)) && (!ute_bank_name.Text.EndsWith(banks.Values[4])))
                        ute_bank_name.Text = string.Format("{0} {1}", ute_bank_name.Text, banks.Values[4]).Trim();
                    ute_cbank.Text = banks.Values[1].Trim();
                    // Editors are filled even if disabled on load; those values still stay out of
                    // Result, since their keys are absent from m_rowData.
                    ute_ks.Text = banks.Values[2].Trim();
                    ute_bank_sname.Text = banks.Values[3].Trim();
                }
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
		{
			if (disposing)
			{                
				// InitializeComponent never assigns components, so it can be null here and the
				// check is needed.
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

        #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
        {
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance3 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance4 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance6 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance7 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance8 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance5 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance9 = new Infragistics.Win.Appearance();
            this.ubOK = new Infragistics.Win.Misc.UltraButton();
            this.ute_caccount = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ulAccount = new Infragistics.Win.Misc.UltraLabel();
            this.ute_ccorr = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel1 = new Infragistics.Win.Misc.UltraLabel();
            this.ute_corr_name = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel2 = new Infragistics.Win.Misc.UltraLabel();
            this.ute_cbank = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel3 = new Infragistics.Win.Misc.UltraLabel();
            this.ute_cppu = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel6 = new Infragistics.Win.Misc.UltraLabel();
            this.ute_bank_name = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel7 = new Infragistics.Win.Misc.UltraLabel();
            this.ute_ks = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel8 = new Infragistics.Win.Misc.UltraLabel();
            this.bankButton = new Infragistics.Win.Misc.UltraButton();
            this.cancelButton = new Infragistics.Win.Misc.UltraButton();
            this.ute_corr_sname = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel4 = new Infragistics.Win.Misc.UltraLabel();
            this.ute_bank_sname = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.ultraLabel5 = new Infragistics.Win.Misc.UltraLabel();
            ((System.ComponentModel.ISupportInitialize)(this.ute_caccount)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_ccorr)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_corr_name)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_cbank)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_cppu)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_bank_name)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_ks)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_corr_sname)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_bank_sname)).BeginInit();
            this.SuspendLayout();
            // 
            // ubOK
            // 
            this.ubOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ubOK.ButtonStyle = Infragistics.Win.UIElementButtonStyle.FlatBorderless;
            this.ubOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.ubOK.Location = new System.Drawing.Point(230, 281);
            this.ubOK.Name = "ubOK";
            this.ubOK.Size = new System.Drawing.Size(75, 23);
            this.ubOK.TabIndex = 10;
            this.ubOK.TabStop = false;
            this.ubOK.Text = "OK";
            this.ubOK.Click += new System.EventHandler(this.ubOK_Click);
            // 
            // ute_caccount
            // 
            this.ute_caccount.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance1.BackColor = System.Drawing.Color.White;
            appearance1.BorderColor = System.Drawing.Color.SlateGray;
            appearance1.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_caccount.Appearance = appearance1;
            this.ute_caccount.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_caccount.Location = new System.Drawing.Point(118, 14);
            this.ute_caccount.MaxLength = 20;
            this.ute_caccount.Name = "ute_caccount";
            this.ute_caccount.ShowOverflowIndicator = true;
            this.ute_caccount.Size = new System.Drawing.Size(156, 21);
            this.ute_caccount.TabIndex = 0;
            // 
            // ulAccount
            // 
            this.ulAccount.Location = new System.Drawing.Point(12, 17);
            this.ulAccount.Name = "ulAccount";
            this.ulAccount.Size = new System.Drawing.Size(100, 23);
            this.ulAccount.TabIndex = 5;
            this.ulAccount.Text = "Номер счета";
            // 
            // ute_ccorr
            // 
            this.ute_ccorr.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance2.BackColor = System.Drawing.Color.White;
            appearance2.BorderColor = System.Drawing.Color.SlateGray;
            appearance2.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_ccorr.Appearance = appearance2;
            this.ute_ccorr.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_ccorr.Location = new System.Drawing.Point(118, 41);
            this.ute_ccorr.MaxLength = 13;
            this.ute_ccorr.Name = "ute_ccorr";
            this.ute_ccorr.ShowOverflowIndicator = true;
            this.ute_ccorr.Size = new System.Drawing.Size(104, 21);
            this.ute_ccorr.TabIndex = 1;
            // 
            // ultraLabel1
            // 
            this.ultraLabel1.Location = new System.Drawing.Point(12, 44);
            this.ultraLabel1.Name = "ultraLabel1";
            this.ultraLabel1.Size = new System.Drawing.Size(100, 18);
            this.ultraLabel1.TabIndex = 7;
            this.ultraLabel1.Text = "ИНН";
            // 
            // ute_corr_name
            // 
            this.ute_corr_name.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance3.BackColor = System.Drawing.Color.White;
            appearance3.BorderColor = System.Drawing.Color.SlateGray;
            appearance3.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_corr_name.Appearance = appearance3;
            this.ute_corr_name.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_corr_name.Location = new System.Drawing.Point(118, 108);
            this.ute_corr_name.MaxLength = 160;
            this.ute_corr_name.Name = "ute_corr_name";
            this.ute_corr_name.ShowOverflowIndicator = true;
            this.ute_corr_name.Size = new System.Drawing.Size(266, 21);
            this.ute_corr_name.TabIndex = 3;
            // 
            // ultraLabel2
            // 
            this.ultraLabel2.Location = new System.Drawing.Point(12, 111);
            this.ultraLabel2.Name = "ultraLabel2";
            this.ultraLabel2.Size = new System.Drawing.Size(100, 23);
            this.ultraLabel2.TabIndex = 9;
            this.ultraLabel2.Text = "Корреспондент";
            // 
            // ute_cbank
            // 
            this.ute_cbank.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance4.BackColor = System.Drawing.Color.White;
            appearance4.BorderColor = System.Drawing.Color.SlateGray;
            appearance4.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_cbank.Appearance = appearance4;
            this.ute_cbank.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_cbank.Location = new System.Drawing.Point(118, 134);
            this.ute_cbank.MaxLength = 9;
            this.ute_cbank.Name = "ute_cbank";
            this.ute_cbank.ShowOverflowIndicator = true;
            this.ute_cbank.Size = new System.Drawing.Size(66, 21);
            this.ute_cbank.TabIndex = 4;
            // 
            // ultraLabel3
            // 
            this.ultraLabel3.Location = new System.Drawing.Point(12, 137);
            this.ultraLabel3.Name = "ultraLabel3";
            this.ultraLabel3.Size = new System.Drawing.Size(100, 23);
            this.ultraLabel3.TabIndex = 11;
            this.ultraLabel3.Text = "БИК";
            // 
            // ute_cppu
            // 
            this.ute_cppu.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance6.BackColor = System.Drawing.Color.White;
            appearance6.BorderColor = System.Drawing.Color.SlateGray;
            appearance6.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_cppu.Appearance = appearance6;
            this.ute_cppu.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_cppu.Location = new System.Drawing.Point(118, 161);
            this.ute_cppu.MaxLength = 9;
            this.ute_cppu.Name = "ute_cppu";
            this.ute_cppu.ShowOverflowIndicator = true;
            this.ute_cppu.Size = new System.Drawing.Size(66, 21);
            this.ute_cppu.TabIndex = 5;
            // 
            // ultraLabel6
            // 
            this.ultraLabel6.Location = new System.Drawing.Point(12, 164);
            this.ultraLabel6.Name = "ultraLabel6";
            this.ultraLabel6.Size = new System.Drawing.Size(100, 23);
            this.ultraLabel6.TabIndex = 17;
            this.ultraLabel6.Text = "КППУ";
            // 
            // ute_bank_name
            // 
            this.ute_bank_name.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance7.BackColor = System.Drawing.Color.White;
            appearance7.BorderColor = System.Drawing.Color.SlateGray;
            appearance7.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_bank_name.Appearance = appearance7;
            this.ute_bank_name.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_bank_name.Location = new System.Drawing.Point(118, 215);
            this.ute_bank_name.MaxLength = 100;
            this.ute_bank_name.Name = "ute_bank_name";
            this.ute_bank_name.ShowOverflowIndicator = true;
            this.ute_bank_name.Size = new System.Drawing.Size(239, 21);
            this.ute_bank_name.TabIndex = 7;
            // 
            // ultraLabel7
            // 
            this.ultraLabel7.Location = new System.Drawing.Point(12, 215);
            this.ultraLabel7.Name = "ultraLabel7";
            this.ultraLabel7.Size = new System.Drawing.Size(100, 18);
            this.ultraLabel7.TabIndex = 19;
            this.ultraLabel7.Text = "Банк";
            // 
            // ute_ks
            // 
            this.ute_ks.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance8.BackColor = System.Drawing.Color.White;
            appearance8.BorderColor = System.Drawing.Color.SlateGray;
            appearance8.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_ks.Appearance = appearance8;
            this.ute_ks.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_ks.Location = new System.Drawing.Point(118, 242);
            this.ute_ks.MaxLength = 20;
            this.ute_ks.Name = "ute_ks";
            this.ute_ks.ShowOverflowIndicator = true;
            this.ute_ks.Size = new System.Drawing.Size(156, 21);
            this.ute_ks.TabIndex = 9;
            // 
            // ultraLabel8
            // 
            this.ultraLabel8.Location = new System.Drawing.Point(12, 242);
            this.ultraLabel8.Name = "ultraLabel8";
            this.ultraLabel8.Size = new System.Drawing.Size(100, 23);
            this.ultraLabel8.TabIndex = 21;
            this.ultraLabel8.Text = "Корр счет";
            // 
            // bankButton
            // 
            this.bankButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.bankButton.ButtonStyle = Infragistics.Win.UIElementButtonStyle.FlatBorderless;
            this.bankButton.Location = new System.Drawing.Point(356, 214);
            this.bankButton.Name = "bankButton";
            this.bankButton.Size = new System.Drawing.Size(30, 23);
            this.bankButton.TabIndex = 8;
            this.bankButton.TabStop = false;
            this.bankButton.Text = "...";
            this.bankButton.Click += new System.EventHandler(this.bankButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.ButtonStyle = Infragistics.Win.UIElementButtonStyle.FlatBorderless;
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(311, 281);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 11;
            this.cancelButton.TabStop = false;
            this.cancelButton.Text = "О&тмена";
            // 
            // ute_corr_sname
            // 
            this.ute_corr_sname.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance5.BackColor = System.Drawing.Color.White;
            appearance5.BorderColor = System.Drawing.Color.SlateGray;
            appearance5.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_corr_sname.Appearance = appearance5;
            this.ute_corr_sname.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_corr_sname.Location = new System.Drawing.Point(118, 81);
            this.ute_corr_sname.MaxLength = 160;
            this.ute_corr_sname.Name = "ute_corr_sname";
            this.ute_corr_sname.ShowOverflowIndicator = true;
            this.ute_corr_sname.Size = new System.Drawing.Size(156, 21);
            this.ute_corr_sname.TabIndex = 2;
            // 
            // ultraLabel4
            // 
            this.ultraLabel4.Location = new System.Drawing.Point(12, 71);
            this.ultraLabel4.Name = "ultraLabel4";
            this.ultraLabel4.Size = new System.Drawing.Size(100, 31);
            this.ultraLabel4.TabIndex = 25;
            this.ultraLabel4.Text = "Кр. наим. корреспондента";
            // 
            // ute_bank_sname
            // 
            this.ute_bank_sname.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            appearance9.BackColor = System.Drawing.Color.White;
            appearance9.BorderColor = System.Drawing.Color.SlateGray;
            appearance9.BorderColor2 = System.Drawing.Color.Transparent;
            this.ute_bank_sname.Appearance = appearance9;
            this.ute_bank_sname.DisplayStyle = Infragistics.Win.EmbeddableElementDisplayStyle.DottedFocusBorder;
            this.ute_bank_sname.Location = new System.Drawing.Point(118, 188);
            this.ute_bank_sname.MaxLength = 100;
            this.ute_bank_sname.Name = "ute_bank_sname";
            this.ute_bank_sname.ShowOverflowIndicator = true;
            this.ute_bank_sname.Size = new System.Drawing.Size(156, 21);
            this.ute_bank_sname.TabIndex = 6;
            // 
            // ultraLabel5
            // 
            this.ultraLabel5.Location = new System.Drawing.Point(12, 188);
            this.ultraLabel5.Name = "ultraLabel5";
            this.ultraLabel5.Size = new System.Drawing.Size(100, 18);
            this.ultraLabel5.TabIndex = 27;
            this.ultraLabel5.Text = "Кр. наим банка";
            // 
            // FormAddCorrespondent
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(398, 316);
            this.Controls.Add(this.ute_bank_sname);
            this.Controls.Add(this.ultraLabel5);
            this.Controls.Add(this.ute_corr_sname);
            this.Controls.Add(this.ultraLabel4);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.bankButton);
            this.Controls.Add(this.ute_ks);
            this.Controls.Add(this.ultraLabel8);
            this.Controls.Add(this.ute_bank_name);
            this.Controls.Add(this.ultraLabel7);
            this.Controls.Add(this.ute_cppu);
            this.Controls.Add(this.ultraLabel6);
            this.Controls.Add(this.ute_cbank);
            this.Controls.Add(this.ultraLabel3);
            this.Controls.Add(this.ute_corr_name);
            this.Controls.Add(this.ultraLabel2);
            this.Controls.Add(this.ute_ccorr);
            this.Controls.Add(this.ultraLabel1);
            this.Controls.Add(this.ute_caccount);
            this.Controls.Add(this.ulAccount);
            this.Controls.Add(this.ubOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.KeyPreview = true;
            this.Name = "FormAddCorrespondent";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Добавление корреспондента";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormAddCorrespondent_FormClosing);
            this.Load += new System.EventHandler(this.FormAddCorresponrent_Load);
            ((System.ComponentModel.ISupportInitialize)(this.ute_caccount)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_ccorr)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_corr_name)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_cbank)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_cppu)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_bank_name)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_ks)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_corr_sname)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ute_bank_sname)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
		#endregion
        #endregion Methods 
    }
}
