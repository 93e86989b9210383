/*
 * Reads payment orders from a scanner through a native library and turns each one into a new local
 * document of the given list. The library is loaded when the form opens and closed when it closes,
 * but only if loading returned. "Считать" fetches the scanned document as XML, and ShowPayment
 * lists its attributes and text elements as name and value rows. "Создать" copies every row into
 * the header field of the same name of a new document, saves it locally and adds it to the list.
 * Then it clears the rows, so the next document needs a new read.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Ввод платежных поручений со сканера: данные считанного документа (XML библиотеки сканера)
    /// записываются в одноименные поля заголовка нового локального документа списка
    /// </summary>
    public class FormScannerInput : Form
    {
        #region Поля

        /// <summary>
        /// Библиотека сканера в папке программы
        /// </summary>
        private const string SCANNER_LIBRARY = "BPKnlApi.dll";

        private readonly FormDocumentList m_formList;
        /// <summary>
        /// Set once the load call returns, even with an error code, so the close handler knows the
        /// library has to be closed.
        /// </summary>
        private bool m_libraryLoaded;
        /// <summary>
        /// Counts documents created during this session of the form, only for the status line.
        /// </summary>
        private int m_created;

        private Label m_status;
        private ListView m_fields;
        private Button m_read;
        private Button m_create;
        private Button m_close;

        #endregion

        /// <param name="formList">список документов, в который добавляются считанные</param>
        public FormScannerInput(FormDocumentList formList)
        {
            m_formList = formList;
            InitializeComponent();
            Load += FormScannerInput_Load;
            FormClosed += delegate
            {
                // Closing is skipped when loading threw, since the library was never loaded.
                if (m_libraryLoaded)
                    PaymentScanner.CloseLibrary();
            };
        }

        #region Обработчики

        private void FormScannerInput_Load(object sender, EventArgs e)
        {
            try
            {
                // The library is looked for in the program folder; a zero result means the scanner
                // is ready and enables reading, any other code is shown as its error text and
                // reading stays off.
                long result = PaymentScanner.LoadScannerLibrary(Path.Combine(Application.StartupPath, SCANNER_LIBRARY));
                m_libraryLoaded = true;
                m_status.Text = result == 0 ? "Сканер готов. Вставьте документ и нажмите «Считать»" : PaymentScanner.GetErrorMessage((int)result);
                m_read.Enabled = result == 0;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка загрузки библиотеки сканера", ex);
                // A missing file or library maps to error code -2 and any other exception to -1
                // for the message; the read button stays disabled.
                m_status.Text = "Библиотека сканера не загружена: " + PaymentScanner.GetErrorMessage(ex is FileNotFoundException || ex is DllNotFoundException ? -2 : -1);
            }
        }

        private void m_read_Click(object sender, EventArgs e)
        {
            string xml;
            // A non-zero code leaves the rows from the last successful read on screen.
            int result = PaymentScanner.GetPaymentXMLData(out xml);
            if (result != 0)
            {
                m_status.Text = "Ошибка чтения документа: " + PaymentScanner.GetErrorMessage(result);
                return;
            }
            ShowPayment(xml);
        }

        private void m_create_Click(object sender, EventArgs e)
        {
            DocumentList docList = m_formList.DocList;
            try
            {
                // The header of the new document gets one value per row, in the list's order,
                // keyed by the row's name.
                Document doc = new Document(docList.Schema, "0", docList);
                foreach (ListViewItem item in m_fields.Items)
                    doc.SetValueToHdrTable(item.Text, item.SubItems[1].Text);
                doc.SaveToLocal(false);
                doc.AddDocumentToList();
                m_created++;
                // Clearing the rows and disabling the button means the same scan cannot create a
                // second document; on an exception the rows stay so the user can try again.
                m_fields.Items.Clear();
                m_create.Enabled = false;
                m_status.Text = string.Format("Создано документов: {0}", m_created);
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка создания документа по данным сканера", ex);
                MessageBox.Show("Ошибка создания документа: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Методы

        /// <summary>
        /// Показывает поля документа из XML сканера: каждый элемент с текстом и каждый атрибут
        /// </summary>
        private void ShowPayment(string xml)
        {
            m_fields.Items.Clear();
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            // Visits every element at any depth, so nested fields are listed too.
            foreach (XmlNode node in document.SelectNodes("//*"))
            {
                foreach (XmlAttribute attribute in node.Attributes)
                    m_fields.Items.Add(new ListViewItem(new[] { attribute.Name, attribute.Value }));
                // Only elements whose single child is text become rows, so <P
                // N="5"><Sum>100</Sum></P> gives N=5 and Sum=100, while P itself adds only its
                // attribute.
                if (node.ChildNodes.Count == 1 && node.FirstChild.NodeType == XmlNodeType.Text)
                    m_fields.Items.Add(new ListViewItem(new[] { node.Name, node.InnerText.Trim() }));
            }
            // A read with no attributes and no text elements leaves "Создать" disabled.
            m_create.Enabled = m_fields.Items.Count > 0;
        }

        private void InitializeComponent()
        {
            m_status = new Label();
            m_fields = new ListView();
            m_read = new Button();
            m_create = new Button();
            m_close = new Button();
            SuspendLayout();

            m_status.SetBounds(8, 8, 464, 20);
            m_fields.SetBounds(8, 32, 464, 240);
            m_fields.View = View.Details;
            m_fields.FullRowSelect = true;
            m_fields.Columns.Add("Поле", 160);
            m_fields.Columns.Add("Значение", 280);

            m_read.Text = "Считать";
            m_read.SetBounds(200, 280, 84, 24);
            m_read.Enabled = false;
            m_read.Click += m_read_Click;
            m_create.Text = "Создать";
            m_create.SetBounds(292, 280, 84, 24);
            m_create.Enabled = false;
            m_create.Click += m_create_Click;
            m_close.Text = "Закрыть";
            m_close.SetBounds(388, 280, 84, 24);
            m_close.DialogResult = DialogResult.Cancel;

            Text = "Ввод платежных поручений со сканера";
            ClientSize = new Size(480, 312);
            Controls.AddRange(new Control[] { m_status, m_fields, m_read, m_create, m_close });
            CancelButton = m_close;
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
