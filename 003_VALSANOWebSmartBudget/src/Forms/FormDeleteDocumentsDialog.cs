/*
 * Asks whether to delete only the local documents or the server documents as well. The choice is
 * reported through DeleteAction after the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Выбор удаляемых документов, когда среди выбранных есть и локальные, и серверные
    /// </summary>
    public class FormDeleteDocumentsDialog : Form
    {
        #region Fields

        /// <summary>
        /// Stays None when the dialog is cancelled or closed, since only the OK handler assigns it.
        /// </summary>
        private DeleteDocumentsAction m_deleteAction = DeleteDocumentsAction.None;
        private RadioButton rbLocalOnly;
        private RadioButton rbAll;
        private Button btnOK;
        private Button btnCancel;

        #endregion

        #region Constructors

        public FormDeleteDocumentsDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Выбранное действие; None - пользователь отказался от удаления
        /// </summary>
        public DeleteDocumentsAction DeleteAction
        {
            get { return m_deleteAction; }
        }

        #endregion

        #region Handlers

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Any state other than rbAll checked maps to LocalOnly, which is also the preselected
            // option.
            m_deleteAction = rbAll.Checked ? DeleteDocumentsAction.All : DeleteDocumentsAction.LocalOnly;
            DialogResult = DialogResult.OK;
            Close();
        }

        #endregion

        private void InitializeComponent()
        {
            rbLocalOnly = new RadioButton();
            rbAll = new RadioButton();
            btnOK = new Button();
            btnCancel = new Button();
            SuspendLayout();
            // 
            // rbLocalOnly
            // 
            rbLocalOnly.Checked = true;
            rbLocalOnly.Location = new Point(12, 12);
            rbLocalOnly.Name = "rbLocalOnly";
            rbLocalOnly.Size = new Size(360, 20);
            rbLocalOnly.Text = "Удалить только локальные документы";
            // 
            // rbAll
            // 
            rbAll.Location = new Point(12, 38);
            rbAll.Name = "rbAll";
            rbAll.Size = new Size(360, 20);
            rbAll.Text = "Удалить локальные документы и документы на сервере";
            // 
            // btnOK
            // 
            btnOK.Location = new Point(216, 72);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(75, 23);
            btnOK.Text = "Удалить";
            btnOK.Click += btnOK_Click;
            // 
            // btnCancel
            // 
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(297, 72);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 23);
            btnCancel.Text = "Отмена";
            // 
            // FormDeleteDocumentsDialog
            // 
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(384, 107);
            Controls.Add(rbLocalOnly);
            Controls.Add(rbAll);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormDeleteDocumentsDialog";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Удаление документов";
            ResumeLayout(false);
        }
    }
}
