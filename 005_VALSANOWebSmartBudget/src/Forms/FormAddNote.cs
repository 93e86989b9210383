using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Добавление и редактирование локального примечания (справочник DICTIONARY_NOTE)
    /// </summary>
    public class FormAddNote : BoundsStorableForm
    {
        #region Fields

        /// <summary>
        /// Поле примечания
        /// </summary>
        private const string NOTE_FIELD = "NOTE";

        private readonly Hashtable m_rowData;
        private readonly Dictionary m_info;
        private Hashtable m_result;
        private Label lblNote;
        private TextBox tbNote;
        private Button btnOK;
        private Button btnCancel;

        #endregion

        #region Constructors

        public FormAddNote(Hashtable rowData, Dictionary info)
        {
            InitializeComponent();
            m_rowData = rowData;
            m_info = info;
            LoadPosition();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Введенные значения (колонка - текст); null - пользователь отказался
        /// </summary>
        public Hashtable Result
        {
            get { return m_result; }
        }

        #endregion

        #region Handlers

        private void FormAddNote_Load(object sender, EventArgs e)
        {
            ClientLogger.Debug("Открываем форму добавления локального примечания");
            if (!m_rowData.ContainsKey(NOTE_FIELD))
            {
                ClientLogger.Error("Не найден столбец NOTE");
                tbNote.Enabled = false;
                return;
            }
            int maxLength = m_info == null ? -1 : m_info.GetMaxLength(NOTE_FIELD);
            if (maxLength > 0)
                tbNote.MaxLength = maxLength;
            tbNote.Text = m_rowData[NOTE_FIELD].ToString();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            m_result = new Hashtable();
            if (m_rowData.ContainsKey(NOTE_FIELD))
                m_result.Add(NOTE_FIELD, tbNote.Text);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void FormAddNote_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveBounds();
        }

        #endregion

        private void InitializeComponent()
        {
            lblNote = new Label();
            tbNote = new TextBox();
            btnOK = new Button();
            btnCancel = new Button();
            SuspendLayout();
            // 
            // lblNote
            // 
            lblNote.Location = new Point(12, 9);
            lblNote.Name = "lblNote";
            lblNote.Size = new Size(360, 18);
            lblNote.Text = "Примечание";
            // 
            // tbNote
            // 
            tbNote.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tbNote.Location = new Point(12, 30);
            tbNote.Multiline = true;
            tbNote.Name = "tbNote";
            tbNote.Size = new Size(360, 80);
            // 
            // btnOK
            // 
            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOK.Location = new Point(216, 120);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(75, 23);
            btnOK.Text = "OK";
            btnOK.Click += btnOK_Click;
            // 
            // btnCancel
            // 
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(297, 120);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.Text = "Отмена";
            // 
            // FormAddNote
            // 
            CancelButton = btnCancel;
            ClientSize = new Size(384, 155);
            Controls.Add(lblNote);
            Controls.Add(tbNote);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            MinimizeBox = false;
            Name = "FormAddNote";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Примечание";
            Load += FormAddNote_Load;
            FormClosing += FormAddNote_FormClosing;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
