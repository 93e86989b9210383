/*
 * Edits the NOTE value of one local payment-purpose record in a small dialog and hands the edited
 * value back through Result. Load copies NOTE from the row values into the editor and applies the
 * field length from the dictionary; OK builds a new table holding only NOTE, so the row values
 * passed in are never changed. Closing by Cancel leaves Result null. Window bounds are restored at
 * construction and saved whenever the form closes.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Infragistics.Win.Misc;
using Infragistics.Win.UltraWinEditors;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Форма добавления и редактирования локальной записи справочника назначений платежа
    /// </summary>
    public class FormAddNote : BoundsStorableForm
    {
        #region Поля

        /// <summary>
        /// Поле справочника с текстом назначения платежа
        /// </summary>
        private const string NOTE_FIELD = "NOTE";

        private UltraTextEditor noteText;
        private UltraLabel noteLabel;
        private UltraButton ubOK;
        private UltraButton cancelButton;
        /// <summary>
        /// Read only: the form takes NOTE from it and checks its keys, but never writes to it.
        /// </summary>
        private readonly Hashtable m_rowData;
        private readonly Dictionary m_info;
        private Hashtable m_result;

        #endregion

        /// <summary>
        /// Значения записи после нажатия OK (null, если форма закрыта отменой)
        /// </summary>
        public Hashtable Result
        {
            get { return m_result; }
        }

        /// <summary>
        /// Форма над значениями строки справочника rowData; info - справочник (длины полей), может быть null
        /// </summary>
        public FormAddNote(Hashtable rowData, Dictionary info)
        {
            // The row values are required because both Load and OK read them.
            if (rowData == null)
            {
                throw new ArgumentNullException("rowData", "Не указан ряд для редактирования");
            }
            InitializeComponent();
            m_rowData = rowData;
            m_info = info;
            LoadPosition();
        }

        private void InitializeComponent()
        {
            noteLabel = new UltraLabel();
            noteText = new UltraTextEditor();
            ubOK = new UltraButton();
            cancelButton = new UltraButton();
            SuspendLayout();
            noteLabel.Location = new System.Drawing.Point(12, 10);
            noteLabel.Size = new System.Drawing.Size(280, 18);
            noteLabel.Text = "Назначение платежа";
            noteText.Location = new System.Drawing.Point(12, 30);
            noteText.Size = new System.Drawing.Size(376, 90);
            noteText.Multiline = true;
            noteText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            noteText.TabIndex = 0;
            ubOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ubOK.DialogResult = DialogResult.OK;
            ubOK.Location = new System.Drawing.Point(232, 130);
            ubOK.Size = new System.Drawing.Size(75, 23);
            ubOK.TabIndex = 1;
            ubOK.Text = "&OK";
            ubOK.Click += ubOK_Click;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new System.Drawing.Point(313, 130);
            cancelButton.Size = new System.Drawing.Size(75, 23);
            cancelButton.TabIndex = 2;
            cancelButton.Text = "О&тмена";
            CancelButton = cancelButton;
            ClientSize = new System.Drawing.Size(400, 165);
            Controls.Add(noteLabel);
            Controls.Add(noteText);
            Controls.Add(ubOK);
            Controls.Add(cancelButton);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            Name = "FormAddNote";
            StartPosition = FormStartPosition.CenterParent;
            FormClosing += FormAddNote_FormClosing;
            Load += FormAddNote_Load;
            ResumeLayout(false);
        }

        #region Обработчики

        private void FormAddNote_Load(object sender, EventArgs e)
        {
            ClientLogger.Debug("Открываем форму добавления локальной записи назначения платежа");
            // Without NOTE the editor is disabled, and OK then yields an empty table, not null.
            if (!m_rowData.ContainsKey(NOTE_FIELD))
            {
                ClientLogger.Error("Не найден столбец NOTE");
                noteText.Enabled = false;
                return;
            }
            // -1 when no dictionary is given; only a positive length is applied.
            int maxLength = m_info == null ? -1 : m_info.GetMaxLength(NOTE_FIELD);
            if (maxLength > 0) noteText.MaxLength = maxLength;
            // Convert.ToString turns a null or DBNull value into an empty string.
            noteText.Text = Convert.ToString(m_rowData[NOTE_FIELD]);
        }

        private void ubOK_Click(object sender, EventArgs e)
        {
            // Click runs before the OK result closes the dialog, so Result is ready when
            // ShowDialog returns OK.
            m_result = new Hashtable();
            if (m_rowData.ContainsKey(NOTE_FIELD))
            {
                m_result[NOTE_FIELD] = noteText.Text;
            }
        }

        private void FormAddNote_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveBounds();
        }

        #endregion
    }
}
