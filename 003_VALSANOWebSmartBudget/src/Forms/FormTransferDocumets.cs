/*
 * Sends documents that exist only in the local cache to the server and shows one result line per
 * document. The constructor fills the list with one row per link, in the same order as the link
 * array, and the transfer handler relies on that order to write each result into row i. Each
 * document is loaded from the cache and saved to the server; only on success is it removed from
 * the cache and its "local=server" link pair collected. The caller reads HasSavedDocuments and
 * ReplaceLinks after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Передача локальных документов на сервер: каждый выбранный документ сохраняется на сервере,
    /// переданный удаляется из локального кэша, его линк заменяется серверным
    /// </summary>
    public class FormTransferDocumets : Form
    {
        #region Fields

        private readonly DocumentList m_documentList;
        private readonly DocumentSchema m_schema;
        private readonly string[] m_links;
        /// <summary>
        /// Holds one entry per transferred document; for example, local link "-3" saved as "1045"
        /// gives "-3=1045".
        /// </summary>
        private readonly List<string> m_replaceLinks = new List<string>();
        private bool m_hasSavedDocuments;
        private ListView lvDocuments;
        private ColumnHeader chDocument;
        private ColumnHeader chResult;
        private Button btnTransfer;
        private Button btnClose;

        #endregion

        #region Constructors

        public FormTransferDocumets(DocumentList documentList, DocumentSchema schema, string[] links)
        {
            InitializeComponent();
            m_documentList = documentList;
            m_schema = schema;
            m_links = links;

            foreach (string link in links)
                lvDocuments.Items.Add(new ListViewItem(new string[] { link, "" }));
        }

        #endregion

        #region Properties

        /// <summary>
        /// На сервер передан хотя бы один документ
        /// </summary>
        public bool HasSavedDocuments
        {
            get { return m_hasSavedDocuments; }
        }

        /// <summary>
        /// Замены линков переданных документов: "локальный линк=серверный линк"
        /// </summary>
        public List<string> ReplaceLinks
        {
            get { return m_replaceLinks; }
        }

        #endregion

        #region Handlers

        private void btnTransfer_Click(object sender, EventArgs e)
        {
            // The button is never re-enabled, so the transfer can run only once per dialog
            // instance.
            btnTransfer.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                for (int i = 0; i < m_links.Length; i++)
                {
                    lvDocuments.Items[i].SubItems[1].Text = TransferDocument(m_links[i]);
                    // Refresh repaints the list after each document; the loop runs on the UI
                    // thread, so without it all results would appear only at the end.
                    lvDocuments.Refresh();
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        #endregion

        #region Private

        /// <summary>
        /// Передает один документ на сервер, возвращает текст результата
        /// </summary>
        private string TransferDocument(string link)
        {
            // Links without a local copy are reported and skipped without contacting the server.
            if (!Document.IsDocCached(m_schema.ObjectProperties.Code, link))
                return "Нет локальной копии документа";

            try
            {
                Document document = new Document(m_schema, link, m_documentList);
                document.LoadFromCache();
                SaveDocumentResult result = document.SaveToServer();

                if (!Misc.IsStringEmpty(result.ErrorText))
                    return "Не сохранен. " + result.ErrorText;

                ControlDocumentResult control = result.ControlDocumentResult;
                // A save counts as failed when the control result has a state of 2 or more, or
                // when no server link came back; in either case the cache copy is kept.
                if ((control != null && control.State >= 2) || Misc.IsStringEmpty(result.Link))
                    return "Не сохранен. " + (control == null ? "" : control.ErrorMessage);

                // The cache copy is deleted only after a confirmed save, so a failed save leaves
                // the local copy in place.
                document.DeleteFromCache();
                m_replaceLinks.Add(string.Format("{0}={1}", link, result.Link));
                m_hasSavedDocuments = true;
                ClientLogger.Debug(string.Format("Документ {0} передан на сервер [линк: {1}]", link, result.Link));

                string saved = string.Format("Сохранен, линк {0}", result.Link);
                // A successful save may still carry a control message, which is appended to the
                // result text.
                if (control != null && !Misc.IsStringEmpty(control.ErrorMessage))
                    saved += ". " + control.ErrorMessage;
                return saved;
            }
            catch (Exception ex)
            {
                // Any exception is turned into result text, so one failing document does not stop
                // the loop over the remaining links.
                ClientLogger.Error(string.Format("Ошибка передачи документа {0} на сервер", link), ex);
                return "Ошибка. " + ex.Message;
            }
        }

        #endregion

        private void InitializeComponent()
        {
            lvDocuments = new ListView();
            chDocument = new ColumnHeader();
            chResult = new ColumnHeader();
            btnTransfer = new Button();
            btnClose = new Button();
            SuspendLayout();
            // 
            // lvDocuments
            // 
            lvDocuments.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lvDocuments.Columns.AddRange(new ColumnHeader[] { chDocument, chResult });
            lvDocuments.FullRowSelect = true;
            lvDocuments.Location = new Point(12, 12);
            lvDocuments.Name = "lvDocuments";
            lvDocuments.Size = new Size(460, 200);
            lvDocuments.View = View.Details;
            chDocument.Text = "Документ";
            chDocument.Width = 120;
            chResult.Text = "Результат";
            chResult.Width = 320;
            // 
            // btnTransfer
            // 
            btnTransfer.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnTransfer.Location = new Point(276, 222);
            btnTransfer.Name = "btnTransfer";
            btnTransfer.Size = new Size(115, 23);
            btnTransfer.Text = "Передать на сервер";
            btnTransfer.Click += btnTransfer_Click;
            // 
            // btnClose
            // 
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Location = new Point(397, 222);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(75, 23);
            btnClose.Text = "Закрыть";
            // 
            // FormTransferDocumets
            // 
            AcceptButton = btnTransfer;
            CancelButton = btnClose;
            ClientSize = new Size(484, 257);
            Controls.Add(lvDocuments);
            Controls.Add(btnTransfer);
            Controls.Add(btnClose);
            MinimizeBox = false;
            Name = "FormTransferDocumets";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Передача документов на сервер";
            ResumeLayout(false);
        }
    }
}
