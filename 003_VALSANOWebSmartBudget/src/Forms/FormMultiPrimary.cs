/*
 * Lets the user pick several existing files and type one shared comment for them, then confirm
 * with OK. Files enter the list only through AddFiles, from the Add button's file dialog or from
 * the caller before showing the form, which skips missing paths and repeats. The Remove button is
 * enabled only while the list has items, and OK will not close the form until at least one file is
 * listed. The caller reads the chosen paths from FileNames and the text from Comment.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Выбор файлов первичных документов и общего комментария к ним
    /// </summary>
    public class FormMultiPrimary : Form
    {
        #region Поля

        private ListBox m_files;
        private TextBox m_comment;
        private Label m_filesLabel;
        private Label m_commentLabel;
        private Button m_add;
        private Button m_remove;
        private Button m_ok;
        private Button m_cancel;

        #endregion

        public FormMultiPrimary()
        {
            InitializeComponent();
        }

        #region Свойства

        /// <summary>
        /// Полные имена выбранных файлов
        /// </summary>
        public string[] FileNames
        {
            get
            {
                // The list only ever holds the strings AddFiles put in, so copying into a string
                // array of the same length works; the paths come back in list order, and the array
                // is empty when nothing was added.
                string[] names = new string[m_files.Items.Count];
                m_files.Items.CopyTo(names, 0);
                return names;
            }
        }

        /// <summary>
        /// Комментарий (примечание) первичных документов
        /// </summary>
        public string Comment
        {
            get { return m_comment.Text; }
            set { m_comment.Text = value; }
        }

        #endregion

        #region Обработчики

        private void m_add_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // Several files can be picked at once; closing the dialog any way other than OK
                // adds nothing.
                dialog.Multiselect = true;
                dialog.Title = "Файлы первичных документов";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                AddFiles(dialog.FileNames);
            }
        }

        private void m_remove_Click(object sender, EventArgs e)
        {
            // Removes the first selected item until none stay selected, because removing an item
            // changes the SelectedItems collection itself, so walking it with foreach would fail.
            while (m_files.SelectedItems.Count > 0)
                m_files.Items.Remove(m_files.SelectedItems[0]);
            UpdateButtons();
        }

        private void m_ok_Click(object sender, EventArgs e)
        {
            // With an empty list the form stays open after the message, so a caller that gets OK
            // always has at least one path.
            if (m_files.Items.Count == 0)
            {
                MessageBox.Show("Выберите файлы первичных документов", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting DialogResult closes the modal form; the Cancel button closes it on its own
            // through its DialogResult.
            DialogResult = DialogResult.OK;
        }

        #endregion

        #region Методы

        /// <summary>
        /// Добавляет в список имеющиеся файлы, каждый один раз
        /// </summary>
        public void AddFiles(string[] fileNames)
        {
            // A path is added only if the file exists now and the exact same string is not already
            // listed; the check compares strings, so the same file written in a different letter
            // case is listed twice.
            foreach (string fileName in fileNames)
            {
                if (File.Exists(fileName) && !m_files.Items.Contains(fileName))
                    m_files.Items.Add(fileName);
            }
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Called after every add or remove so that Remove is never enabled on an empty list.
            m_remove.Enabled = m_files.Items.Count > 0;
        }

        private void InitializeComponent()
        {
            m_files = new ListBox();
            m_comment = new TextBox();
            m_filesLabel = new Label();
            m_commentLabel = new Label();
            m_add = new Button();
            m_remove = new Button();
            m_ok = new Button();
            m_cancel = new Button();
            SuspendLayout();

            m_filesLabel.Text = "Файлы:";
            m_filesLabel.SetBounds(8, 8, 200, 18);
            m_files.SetBounds(8, 28, 376, 160);
            m_files.SelectionMode = SelectionMode.MultiExtended;
            m_files.HorizontalScrollbar = true;

            m_add.Text = "Добавить...";
            m_add.SetBounds(392, 28, 90, 24);
            m_add.Click += m_add_Click;
            m_remove.Text = "Удалить";
            m_remove.SetBounds(392, 58, 90, 24);
            m_remove.Enabled = false;
            m_remove.Click += m_remove_Click;

            m_commentLabel.Text = "Комментарий:";
            m_commentLabel.SetBounds(8, 196, 200, 18);
            m_comment.SetBounds(8, 216, 474, 20);

            m_ok.Text = "ОК";
            m_ok.SetBounds(300, 248, 88, 24);
            m_ok.Click += m_ok_Click;
            m_cancel.Text = "Отмена";
            m_cancel.SetBounds(394, 248, 88, 24);
            m_cancel.DialogResult = DialogResult.Cancel;

            Text = "Добавление первичных документов";
            ClientSize = new Size(490, 280);
            Controls.AddRange(new Control[] { m_filesLabel, m_files, m_add, m_remove, m_commentLabel, m_comment, m_ok, m_cancel });
            AcceptButton = m_ok;
            CancelButton = m_cancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
        }

        #endregion
    }
}
