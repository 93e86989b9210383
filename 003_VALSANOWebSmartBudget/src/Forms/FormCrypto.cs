/*
 * Signs the selected documents with the user's certificate and shows their existing signatures.
 * Load reads the crypto settings and looks for the configured certificate in the current user's
 * personal store. Signing is enabled only if a certificate with a private key is found, and the
 * signature list is loaded either way. Signing fetches each document's values from the server,
 * appends its file paths when given, and signs those bytes with the certificate's RSA key. All
 * signatures go to the server in one call, and the list is then reloaded. HasSigned lets the
 * caller learn whether anything was signed during the form's life.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Подпись документов сертификатом пользователя из его хранилища (по крипто-настройкам).
    /// Подписываются данные документа с сервера, у первичных документов - вместе с путями их файлов.
    /// </summary>
    public class FormCrypto : Form
    {
        #region Поля

        private readonly string m_docCode;
        private readonly string[] m_links;
        /// <summary>
        /// File paths per document, parallel to m_links by index; null when the constructor without
        /// paths is used.
        /// </summary>
        private readonly string[][] m_paths;
        private X509Certificate2 m_certificate;
        /// <summary>
        /// Set once any SetSignatures call reports signed links, and never reset while the form
        /// lives.
        /// </summary>
        private bool m_hasSigned;

        private Label m_certLabel;
        private UltraGrid m_grid;
        private Button m_sign;
        private Button m_close;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Подпись первичных документов
        /// </summary>
        /// <param name="docCode">код документа</param>
        /// <param name="links">ссылки документов</param>
        /// <param name="paths">пути файлов каждого документа</param>
        public FormCrypto(string docCode, string[] links, string[][] paths)
        {
            m_docCode = docCode;
            m_links = links;
            m_paths = paths;
            InitializeComponent();
            Load += FormCrypto_Load;
        }

        /// <summary>
        /// Подпись документов
        /// </summary>
        /// <param name="links">ссылки документов</param>
        /// <param name="docCode">код документа</param>
        public FormCrypto(string[] links, string docCode)
            : this(docCode, links, null)
        {
        }

        #endregion

        #region Свойства

        /// <summary>
        /// Подписан ли хотя бы один документ
        /// </summary>
        public bool HasSigned { get { return m_hasSigned; } }

        #endregion

        #region Обработчики

        private void FormCrypto_Load(object sender, EventArgs e)
        {
            ServerResult settings = CryptoSettings.GetCryptoSettings();
            // If the settings fail, m_certificate stays null and signing stays disabled. The
            // signature list is still loaded.
            if (!CommonUtils.ShowErrMsg(settings, "Ошибка получения крипто-настроек. "))
            {
                CryptoSettings crypto = ((ServerQueryResult)settings).Data as CryptoSettings;
                m_certificate = FindCertificate(crypto.CertID);
                m_certLabel.Text = m_certificate == null
                    ? string.Format("Сертификат [{0}] не найден в хранилище пользователя", crypto.CertID)
                    : "Сертификат: " + m_certificate.Subject;
            }
            m_sign.Enabled = m_certificate != null;
            LoadSignatures();
        }

        private void m_sign_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                string connection = SmartClientSettings.ConnectionString;
                ServerGetResult service = ServiceWrapper.GetService(connection);
                if (CommonUtils.ShowErrMsg(service, "Ошибка подписи документов. "))
                    return;

                // One Base64 signature per link, at the same index, because SetSignatures receives
                // them alongside m_links.
                string[] signatures = new string[m_links.Length];
                using (RSA key = m_certificate.GetRSAPrivateKey())
                {
                    for (int i = 0; i < m_links.Length; i++)
                    {
                        byte[] data = GetSignedData(service.Service, connection, i);
                        // If fetching any document fails, the click ends here and nothing is sent,
                        // so one failed document stops the whole batch. The finally block still
                        // restores the cursor.
                        if (data == null)
                            return;
                        // RSA signature with PKCS#1 v1.5 padding over a SHA-1 hash of the data,
                        // stored as Base64 text.
                        signatures[i] = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
                    }
                }

                SignDocumentsResult result = service.Service.SetSignatures(connection, m_docCode, m_links, signatures);
                // Recorded before the error check, so documents the server accepted count even
                // when the result also reports an error.
                m_hasSigned |= result.SignedLinks != null && result.SignedLinks.Length > 0;
                if (!CommonUtils.ShowErrMsg(result, "Ошибка подписи документов. "))
                    MessageBox.Show(string.Format("Подписано документов: {0}", result.SignedLinks.Length), "Подпись", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reloaded after both success and error, so the grid reflects what the server now
                // holds.
                LoadSignatures();
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка подписи документов", ex);
                MessageBox.Show("Ошибка подписи документов: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        #endregion

        #region Закрытые методы

        /// <summary>
        /// Сертификат с закрытым ключом по отпечатку или серийному номеру
        /// </summary>
        private static X509Certificate2 FindCertificate(string certId)
        {
            // A null or empty id matches no certificate.
            if (string.IsNullOrEmpty(certId))
                return null;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // Only certificates with a private key qualify. The id is compared
                    // case-insensitively with both the thumbprint and the serial number, and the
                    // first match in store order wins.
                    if (cert.HasPrivateKey && (string.Equals(cert.Thumbprint, certId, StringComparison.OrdinalIgnoreCase)
                                               || string.Equals(cert.SerialNumber, certId, StringComparison.OrdinalIgnoreCase)))
                        return cert;
                }
            }
            finally
            {
                // Runs on the early return from the loop as well, so the store is always closed
                // after opening.
                store.Close();
            }
            return null;
        }

        /// <summary>
        /// Подписываемые данные документа m_links[index]: его значения с сервера и пути его файлов
        /// </summary>
        private byte[] GetSignedData(global::KSCommon.Services.KSSmartService service, string connection, int index)
        {
            ServerQueryResult values = service.GetDocumentValues(connection, m_docCode, m_links[index], false, null);
            if (CommonUtils.ShowErrMsg(values, string.Format("Ошибка получения данных документа {0}. ", m_links[index])))
                return null;
            // Document values arrive as packed bytes and are signed unchanged, with the joined
            // paths following them directly. For example, paths a and b add the UTF-8 bytes of
            // "a\nb". Changing the separator, the encoding or the order changes every signature
            // produced.
            List<byte> data = new List<byte>(values.Data as byte[]);
            // A paths array shorter than m_links, or a null entry, adds nothing for that document.
            if (m_paths != null && index < m_paths.Length && m_paths[index] != null)
                data.AddRange(Encoding.UTF8.GetBytes(string.Join("\n", m_paths[index])));
            return data.ToArray();
        }

        /// <summary>
        /// Подписи выбранных документов
        /// </summary>
        private void LoadSignatures()
        {
            string connection = SmartClientSettings.ConnectionString;
            ServerGetResult service = ServiceWrapper.GetService(connection);
            // A connection failure is silent here and leaves the grid as it was.
            if (!service.Success)
                return;
            ServerQueryResult result = service.Service.GetSignaturesInfo(connection, m_docCode, m_links);
            if (CommonUtils.ShowErrMsg(result, "Ошибка получения подписей документов. "))
                return;
            DataSet signatures = Utils.UnPackData<DataSet>(result.Data as byte[]);
            DataTable table = signatures.Tables[0];
            // The signature text is dropped before binding, so the grid shows only who signed
            // which document and when.
            if (table.Columns.Contains("signature"))
                table.Columns.Remove("signature");
            m_grid.DataSource = table;
            string[] captions = { "link", "Документ", "user_name", "Подписал", "sign_date", "Дата подписи" };
            for (int i = 0; i < captions.Length; i += 2)
            {
                // Captions are applied only to the columns the result actually carries.
                if (table.Columns.Contains(captions[i]))
                    m_grid.DisplayLayout.Bands[0].Columns[captions[i]].Header.Caption = captions[i + 1];
            }
        }

        private void InitializeComponent()
        {
            m_certLabel = new Label();
            m_grid = new UltraGrid();
            m_sign = new Button();
            m_close = new Button();
            SuspendLayout();

            m_certLabel.SetBounds(8, 8, 504, 20);
            m_certLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_grid.SetBounds(8, 32, 504, 200);
            m_grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            m_sign.Text = "Подписать";
            m_sign.SetBounds(336, 240, 84, 24);
            m_sign.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_sign.Click += m_sign_Click;
            m_close.Text = "Закрыть";
            m_close.SetBounds(428, 240, 84, 24);
            m_close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            m_close.DialogResult = DialogResult.Cancel;

            Text = "Подпись документов";
            ClientSize = new Size(520, 272);
            Controls.AddRange(new Control[] { m_certLabel, m_grid, m_sign, m_close });
            CancelButton = m_close;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ResumeLayout(false);
        }

        #endregion
    }
}
