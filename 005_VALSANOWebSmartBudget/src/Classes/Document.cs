/*
 * Holds one editable document built from a schema: its values live in a DataSet inside m_data, and
 * a controls collection shows them on a form and writes them back. A new document gets a pseudo
 * link that starts with "-". Saving either serialises the data to a local XML file, whose name
 * comes from the schema code and the link, or builds an SQL script that is sent to a web service.
 * Server loads go through ObjectManager and its ObjectRecieved callback and end by raising Loaded.
 * Copy operations hook Loaded, reread the cache file, negate keys and raise Copied. Alias methods
 * open a second document in an edit form; when that document is saved locally, its values are
 * written back into a grid row of this one. The m_isChangingHandler flag keeps the "upd" marker
 * handlers from reacting to their own writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Data.Common;


using Infragistics.Win.UltraWinGrid;

using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;

using Infragistics.Win.UltraWinToolTip;
using Infragistics.Win;

using KSCommon.Services;
using System.Text.RegularExpressions;
namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Документ
    /// </summary>
    public class Document : IDocument, IManagableObject
    {
        /// <summary>
        /// Alias given to Mapper.DirPath to find the folder of cached document files.
        /// GetDocumentPath uses it to build each file path, and CheckLocalDocs uses it to list the
        /// whole folder.
        /// </summary>
        public const string LOCAL_DOCS_ALIAS = "LOCALDOCS";
        /// <summary>
        /// индекс таблицы с данными заголовочных полей формы
        /// </summary>
        readonly ushort m_headerIndex = 1;

        /// <summary>
        /// Хранить ссылку на предыдущий документ
        /// </summary>
        private bool m_linkPrevDocumentCopy;

        /// <summary>
        /// Returns the list passed to the constructor. It is null for documents built with the
        /// two-argument constructor and for the drafts and alias documents created with link "0" in
        /// this class.
        /// </summary>
        public DocumentList DocList
        {
            get
            {
                return m_documentsList;
            }
        }

        /// <summary>
        /// Set to true only by ControlChangedHandler and never cleared here.
        /// BeforeGridRowDeactivate checks it to decide whether the form must be copied back into
        /// the data before the grid row changes.
        /// </summary>
        private bool m_changed;                     //был ли изменен контрол

        /// <summary>
        /// Links stored by SetInitialMode. GetFromWebService passes them, together with
        /// m_initialDocument, to the GetDocumentValues service call.
        /// </summary>
        private string[] m_initialLinks;
        /// <summary>
        /// Set to true while a handler writes "upd" itself. The change event raised by that write
        /// then returns at once instead of entering the handler again.
        /// </summary>
        private bool m_isChangingHandler;       // защита случайно дополнительных вызововов. Иногда бывает в редких случаях

        /// <summary>
        /// Created anew on every Draw and bound in AfterDrawInit. Until the first Draw it is null,
        /// and SetCalcState does nothing.
        /// </summary>
        private MacroProcessor m_macroProcessor;

        /// <summary>
        /// копировался ли документ из кеша
        /// </summary>
        private bool m_cachedBeforeCopy;

        /// <summary>
        /// параметры вызова alias
        /// 0-имякомпонента
        /// 1-имяxml-схемы
        /// 2-имя таблицы источника
        /// 3-имя таблицы приемника
        /// 4-имя полей (контролов) источникиов,
        /// 5-имена полей (контролов) получателей
        /// </summary>
        private string[] m_aliasCallParams;

        /// <summary>
        /// родительский объект
        /// </summary>
        private readonly DocumentList m_documentsList;

        /// <summary>
        /// Владелец объекта
        /// Используется, например для узнавания строки грида, которую необходимо обновить 
        /// из связанного c ней документа
        /// </summary>
        private Object m_parentObject;

        /// <summary>
        /// Информация о позиции объекта в списке
        /// Например при создании документа, содержит позицию, в списке документов
        /// </summary>
        private Object Parent
        {
            // Private and set only by the alias code. It holds the grid row of the parent document
            // that an alias document writes its saved values back into.
            get
            {
                return this.m_parentObject;
            }
            set
            {
                this.m_parentObject = value;
            }
        }

        /// <summary>
        /// GetPseudoLink always produces links that start with "-", and copies are given such links
        /// too. A leading minus therefore marks a document that has no server link yet. Delete uses
        /// this to skip the server step, and PrepareSaveQuery uses it to decide whether to upload a
        /// primary file.
        /// </summary>
        public bool IsNewDocument
        {
            get { return m_link.StartsWith("-"); }
        }
        /// <summary>
        /// Данные документа
        /// </summary>
        private readonly DocumentData m_data;
        /// <summary>
        /// Exposes the data object. LoadFromCache and the server load replace its Values DataSet,
        /// but the DocumentData instance itself stays the same.
        /// </summary>
        public DocumentData Data
        {
            get
            {
                return this.m_data;
            }
        }

        private IControlsCollection m_controls;
        /// <summary>
        /// Public setter. InitControlsCollection and Draw also create the collection when it is
        /// missing.
        /// </summary>
        public IControlsCollection Controls
        {
            get
            {
                return m_controls;
            }
            set
            {
                m_controls = value;
            }
        }

        /// <summary>
        /// Макет формы документа
        /// </summary>
        private readonly ILayout m_layout;
        public ILayout Layout
        {
            get
            {
                return m_layout;
            }
        }

        /// <summary>
        /// Concrete schema behind the IDocumentSchema property. It is set once in the constructor
        /// and drives the cache path, the edit fields and the save method choice.
        /// </summary>
        private readonly DocumentSchema m_schema;
        public IDocumentSchema Schema
        {
            get
            {
                return this.m_schema;
            }
        }

        /// <summary>
        /// Линк документа
        /// </summary>
        private string m_link;
        /// <summary>
        /// DocumentCopyLoaded uses the setter to give a copy a new pseudo link. DocPath and
        /// IsCached are computed from m_link on every call, so they follow the change right away.
        /// </summary>
        public string Link
        {
            get
            {
                return this.m_link;
            }
            set
            {
                this.m_link = value;
            }
        }

        /// <summary>
        /// Read-only view of m_headerIndex. The header row is Tables[1].Rows[0] of the values
        /// DataSet.
        /// </summary>
        public ushort HeaderIndex
        {
            get { return m_headerIndex; }
        }

        /// <summary>
        /// Номер документа
        /// </summary>
        public string Number
        {
            // Goes through GetValueFromHdrTable, so an empty number field comes back as DBNull.
            // ToString turns that into an empty string.
            get
            {
                return this.GetValueFromHdrTable("number").ToString();
            }
        }

        /// <summary>
        /// local documents path
        /// </summary>
        public string DocPath { get { return GetDocumentPath(m_schema.ObjectProperties.Code, m_link); } }

        /// <summary>
        /// Checks the file system on every call and keeps no flag. This is why Delete can call it
        /// again right after DeleteFromCache to confirm the file is gone.
        /// </summary>
        public bool IsCached
        {
            get { return File.Exists(this.DocPath); }
        }

        /// <summary>
        /// Set only by SetInitialMode. In this mode the form fields show the values of the first
        /// grid's active row, the controls are locked except two note fields, and saving goes
        /// straight to the server instead of the cache.
        /// </summary>
        private bool m_initialDocument;                         // признак что это начльный документ

        /// <summary>
        /// Created in InitManagerParams during construction. It holds the connection string, the
        /// cache file path, the load arguments and the isCacheable flag that ObjectManager,
        /// SaveToLocal and alias documents rely on.
        /// </summary>
        private ObjectManagerParams m_objectManagerParams;

        public bool IsInitialDocument
        {
            get
            {
                return this.m_initialDocument;
            }
        }

        /// <summary>
        /// Событие - документ загружен из сети
        /// </summary>
        public event AsyncCompletedHandler Loaded;

        /// <summary>
        /// Событие - скопирован но еще не сохранен
        /// </summary>
        public event AsyncCompletedHandler Copied;

        /// <summary>
        /// Событие - документ локально сохранен
        /// </summary>
        public event AsyncCompletedHandler LocalSaved;

        /// <summary>
        /// Создает новый экземпляр класса Document 
        /// для новых документов
        /// Для существующих документов используется DocumentBuilder
        /// </summary>
        public Document(DocumentSchema documentSchema, string link, DocumentList documentsList)
        {
            // With no schema or a blank link the constructor returns before any field is set.
            // m_data, m_schema and m_layout then stay null.
            if ((documentSchema == null) || (link == null) || (link.Trim() == String.Empty))
                return;

            if (documentSchema.ValuesSchema == null)
            {
                throw new Exception("Ошибка создания документа [documentSchema.ValuesSchema == null].");
            }

            m_documentsList = documentsList;

            // For link "0" a new pseudo link is drawn until no cached file exists for this schema
            // code and link. For example, if the first draw gives "-1234" and CODE#-1234.xml is
            // already in the cache, it draws again. Any other link passes through the loop once
            // unchanged.
            string pseudoLink;
            do
            {
                pseudoLink = GetPseudoLink(documentSchema.IsPrimaryDocumentSchema);
                m_link = (link == "0") ? pseudoLink : link;
            } while ((link == "0") && (IsDocCached(documentSchema.ObjectProperties.Code, m_link)));

            // Must be set before InitNewDocument, which reads m_schema for the cache path, the
            // CloseCode column and the object link.
            m_schema = documentSchema;

            // DataSet.Copy duplicates both structure and rows, so this document's edits never
            // reach the schema's own ValuesSchema, which every document of the schema is created
            // from.
            DataSet dataSet = documentSchema.ValuesSchema.Copy();
            m_data = new DocumentData(this, dataSet, new BudgetClassification());
            // The header values are written before AcceptChanges, so the link, object and date
            // count as the original state of the new document rather than as pending edits.
            InitNewDocument();
            m_data.Values.AcceptChanges();
            m_layout = new Layout(this);
        }

        /// <summary>
        /// Документ, не входящий в список документов
        /// </summary>
        public Document(DocumentSchema documentSchema, string link)
            : this(documentSchema, link, null)
        {
        }

        /// <summary>
        /// Prepares the header row of a document whose link is a pseudo link. Every constructed
        /// document gets manager params, but only links containing "-" have their header filled in.
        /// </summary>
        private void InitNewDocument()
        {
            InitManagerParams();

            // A server link (no "-") keeps whatever data the copied schema DataSet holds; its
            // values are expected to arrive later from the cache or the server.
            if ((m_link.IndexOf('-') == -1) || (m_data.Values == null)) return;

            if (m_data.Values.Tables.Count == 0) return;

            // Tables.Count <= 1 means there is no table at index 1. The header cannot be filled,
            // so this is logged and the method stops.
            if (m_data.Values.Tables.Count <= m_headerIndex)
            {
                ClientLogger.Error(string.Format("Не найдена таблица m_headerIndex == {0}", m_headerIndex));
                return;
            }

            // Adds one empty row so that the Rows[0] assignments below have a target.
            if (m_data.Values.Tables[m_headerIndex].Rows.Count == 0)
            {
                m_data.Values.Tables[m_headerIndex].Rows.Add(m_data.Values.Tables[m_headerIndex].NewRow());
            }

            Relation relation;
            // If the header table has a relation with a defined key field that exists as a column,
            // the pseudo link is written there as well as into "link".
            if (m_data.Relations != null && m_data.Relations.Contains(m_data.Values.Tables[m_headerIndex].TableName))
            {
                relation = m_data.Relations[m_data.Values.Tables[m_headerIndex].TableName];
                if ((relation.KeyFieldDefined) && (m_data.Values.Tables[m_headerIndex].Columns.Contains(relation.KeyField)))
                {
                    m_data.Values.Tables[m_headerIndex].Rows[0][relation.KeyField] = m_link;
                }
            }

            if (m_data.Values.Tables[m_headerIndex].Columns.Contains("link"))
                m_data.Values.Tables[m_headerIndex].Rows[0]["link"] = m_link;

            // The schema's CloseCode column, when the schema names one and the header has it, also
            // receives the document link.
            if (!Misc.IsStringEmpty(m_schema.CloseCode))
            {
                if (m_data.Values.Tables[m_headerIndex].Columns.Contains(m_schema.CloseCode))
                {
                    m_data.Values.Tables[m_headerIndex].Rows[0][m_schema.CloseCode] = m_link;
                }
            }

            // The "object" column gets the schema object's link, so the header records which
            // object type this document is.
            if (m_data.Values.Tables[m_headerIndex].Columns.Contains("object"))
            {
                m_data.Values.Tables[m_headerIndex].Rows[0]["object"] = m_schema.ObjectProperties.Link;
            }

            // The date table is found by the name "hdr" first and falls back to index 1. GetDate
            // uses the same rule, so the date is written and read in the same place.
            DataTable hdrTable = null;
            if (m_data.Values.Tables.IndexOf("hdr") >= 0)
                hdrTable = m_data.Values.Tables["hdr"];
            else if (m_data.Values.Tables.Count > 1)
                hdrTable = m_data.Values.Tables[1];

            if (hdrTable != null && hdrTable.Columns.IndexOf("DATE") >= 0)
            {
                // GetData is called before Current is read, so the current working date from
                // DateManager is stamped on every new document that has a DATE column.
                DateManager dm = DateManager.GetDateManager();
                dm.GetData();
                hdrTable.Rows[0]["DATE"] = dm.Current;
            }
            else
            {
                ClientLogger.Error("Не найдено поле расчетной даты");
            }
        }

        /// <summary>
        /// Reads the date stamped by InitNewDocument. DateTime.Parse uses the current culture. An
        /// empty or DBNull cell turns into an empty string, which makes Parse throw, and a missing
        /// DATE column throws the explicit exception below.
        /// </summary>
        public DateTime GetDate()
        {
            DataTable hdrTable = null;
            if (m_data.Values.Tables.IndexOf("hdr") >= 0)
                hdrTable = m_data.Values.Tables["hdr"];
            else if (m_data.Values.Tables.Count > 1)
                hdrTable = m_data.Values.Tables[1];

            if (hdrTable != null && hdrTable.Columns.IndexOf("DATE") >= 0)
            {
                return DateTime.Parse(hdrTable.Rows[0]["DATE"].ToString());
            }

            throw new Exception("Отсутствует поле даты документа");
        }

        /// <summary>
        /// A document counts as cached exactly when its XML file exists at the path built by
        /// GetDocumentPath.
        /// </summary>
        public static bool IsDocCached(string docCode, string link)
        {
            return File.Exists(GetDocumentPath(docCode, link));
        }

        /// <summary>
        /// Example: for schema code "DOC_A" and link "-123" the path is &lt;cache
        /// folder&gt;\DOC_A#-123.xml. CheckLocalDocs splits file names on '#' and '.' to recover
        /// the code and link.
        /// </summary>
        private static string GetDocumentPath(string docCode, string link)
        {
            return String.Format(@"{0}\{1}#{2}.xml", Mapper.DirPath(LOCAL_DOCS_ALIAS), docCode, link);
        }

        /// <summary>
        /// Used by CheckLocalDocs to build controls without drawing any form. Each control gets a
        /// link to the collection and the collection gets a link to this document, which Draw does
        /// not set up the same way.
        /// </summary>
        private void InitControlsCollection()
        {
            m_controls = new ControlsCollection(m_schema.EditFields, m_data.Values);
            RebuildAliases();
            m_controls.Document = this;

            foreach (ControlTemplate control in m_controls)
                control.DocumentControls = m_controls;
        }

        /// <summary>
        /// A numeric alias n is replaced by the child table of Relations[n-1]; for example alias
        /// "2" becomes Relations[1].ChildTable. Alias "0" and non-numeric aliases stay as they are,
        /// and once a table name is in place, later calls leave it alone.
        /// </summary>
        private void RebuildAliases()
        {
            int tableNumber;

            foreach (ControlTemplate control in m_controls)
            {
                // ранее в альясы писались номера таблиц. Сопоставляем номера из альяса с именами таблиц из схемы
                if (Int32.TryParse(control.Alias, out tableNumber) && tableNumber != 0 && m_data.Relations != null)
                    control.Alias = m_data.Relations[tableNumber - 1].ChildTable;
            }
        }

        /// <summary>
        /// Steps run in a fixed order: the controls are created if needed and their aliases
        /// resolved, the container is resized, the controls are drawn, a new MacroProcessor is
        /// created, AfterDrawInit binds it, and finally the tab order of the container is built.
        /// </summary>
        public void Draw(Control container, UltraToolTipManager toolTipManager, bool resizeContainer)
        {
            if (m_controls == null)
                m_controls = new ControlsCollection(m_schema.EditFields, m_data.Values);
            RebuildAliases();

            if (m_controls != null)
            {
                if (resizeContainer)		//контейнер
                {
                    m_controls.ResizeContainer(container);
                }
                // Chooses the Draw overload that attaches tooltips only when a tooltip manager is
                // given.
                if (toolTipManager == null)
                    ((IDrawable)m_controls).Draw(container);
                else
                    ((IDrawable)m_controls).Draw(container, toolTipManager);

                m_macroProcessor = new MacroProcessor();
                m_controls.Document = this;

                // AfterDrawInit binds m_macroProcessor, so it has to follow the creation on the
                // line above.
                AfterDrawInit();
                Utils.BuildTabOrder(container);
            }

        }

        /// <summary>
        /// Convenience overload that draws without tooltips.
        /// </summary>
        public void Draw(Control container, bool resizeContainer)
        {
            Draw(container, null, resizeContainer);
        }

        /// <summary>
        /// Runs after the controls are on screen. It hides the posting date on drafts, sets text
        /// length limits, locks the image file field of saved primary documents and binds the macro
        /// processor to this document.
        /// </summary>
        private void AfterDrawInit()
        {
            HideDateExec();
            SetControlsLimits();

            // PrepareSaveQuery uploads the primary file only while IsNewDocument is true, so once
            // the document has a server link the file control is locked.
            if (m_schema.IsPrimaryDocumentSchema && !IsNewDocument)
            {
                ControlTemplate imageFileControl = m_controls["COLUMN_DOC_PRIM_IMAGE_FILE"] as ControlTemplate;
                imageFileControl.Enabled = false;
            }

            m_macroProcessor.Bind(this);
        }
        /// <summary>
        /// Sets each control's MaxLength from its column type in Schema.TableSchemas. For example
        /// "varchar(50)": Substring(7) gives "(50)", trimming gives "50", and MaxLength becomes 50.
        /// "varchar(max)" or a bare "varchar" fails TryParse and gives 0.
        /// </summary>
        private void SetControlsLimits()
        {
            string fieldType;
            foreach (ControlTemplate control in m_controls)
            {
                if (!Misc.IsStringEmpty(control.Alias) && !Misc.IsStringEmpty(control.FieldData)
                && (Schema.TableSchemas != null) && Schema.TableSchemas.Contains(control.Alias) && Schema.TableSchemas[control.Alias].Contains(control.FieldData))
                {
                    try
                    {
                        fieldType = Schema.TableSchemas[control.Alias][control.FieldData];
                        if (Misc.IsStringEmpty(fieldType)) return;

                        if (fieldType.ToLower().StartsWith("varchar"))
                        {
                            char[] delimiterChars = new char[] { '(', ')', ' ' };
                            string lengthText = fieldType.Substring(7).Trim(delimiterChars);
                            int maxLength;
                            if (!Int32.TryParse(lengthText, out maxLength)) maxLength = 0;
                            control.MaxLength = maxLength;
                        }

                    }
                    catch (Exception e)
                    {
                        ClientLogger.Error("Ошибка вычисления Maxlength", e);
                    }
                }
            }

        }

        /// <summary>
        /// Only draft schemas hide the date_exec control and its label. The control is looked up in
        /// the child table of the first relation.
        /// </summary>
        private void HideDateExec()
        {
            if (!CommonUtils.IsDraftSchema(m_schema)) return;

            if (m_data.Relations.Count == 0)
            {
                ClientLogger.Warn("Не возможно скрыть дату проводки. Relations.Count == 0");
                return;
            }

            string tableName = m_data.Relations[0].ChildTable;

            if (Misc.IsStringEmpty(tableName))
            {
                ClientLogger.Warn("Не возможно скрыть дату проводки. Не определена tableName");
                return;
            }

            // Находим контрол DATEEXEC
            ControlTemplate dateExecControl = m_controls.GetControlByFieldData(tableName, "date_exec") as ControlTemplate;

            if (dateExecControl != null)
            {
                // Скрываем его вместе с лейблом
                dateExecControl.ThisControl.Visible = false;
                dateExecControl.ControlLabel.Visible = false;
            }
        }

        /// <summary>
        /// condition is a DataTable filter for multi-row documents. An empty string takes the default
        /// content. Every control handled here is marked unchanged, so filling the form does not
        /// count as an edit.
        /// </summary>
        private void LoadFormContent(string condition)
        {
            // Перебираем все элементы управления
            foreach (ControlTemplate control in this.Controls)
            {
                // Grids and grid columns are filled through data binding in FillForm, and trees,
                // tabs, labels and group boxes hold no field value. They are only marked unchanged
                // here.
                if (control is WGridColumn || control is WTree || control is WTab || control.ThisControl is Infragistics.Win.Misc.UltraLabel || control is WGrid || control.ThisControl is Infragistics.Win.Misc.UltraGroupBox)
                {
                    // Если грид - флаг Changed для него не устанавливается
                    // Также игнорируем контролы Alias, Tree, Tab и лэйблы
                    control.IsChanged = false;
                }
                else
                {
                    // Получаем связанный с ним контент
                    ControlContent content = m_data.GetContent(control, condition);
                    // GetContent applies the condition, so in initial mode this returns the values
                    // of the row chosen by AfterGridRowActivate.
                    if (content != null)
                    {
                        // Заполняем контрол значением из бд
                        try
                        {
                            // A control that fails is logged and reported in its own message box,
                            // and the loop goes on with the next control.
                            control.SetContent(content);
                        }
                        catch (Exception e)
                        {
                            ClientLogger.Error(string.Format("Ошибка при заполнении контрола [{0}]", control.ObjCode), e);
                            MessageBox.Show("Ошибка подстановки данных в элемент управления формы.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }

                    // In initial mode every value control is locked. The two note fields are
                    // unlocked again after the loop.
                    if (IsInitialDocument) control.Enabled = false;

                    control.IsChanged = false;
                }
            }

            // The note fields below are looked up in the child table of the first relation and
            // exist only for initial documents.
            if (!IsInitialDocument) return;

            WWebTextBox noteText = m_controls.GetControl(m_data.Relations[0].ChildTable, "NOTE1") as WWebTextBox;
            if (noteText != null)
            {
                noteText.Enabled = true;
                noteText.Readonly = false;
            }

            WWebTextBox noteNumberText = m_controls.GetControl(m_data.Relations[0].ChildTable, "CORR_N_1") as WWebTextBox;
            if (noteNumberText != null)
            {
                noteNumberText.Enabled = true;
                noteNumberText.Readonly = false;
            }
        }

        /// <summary>
        /// Reverse of LoadFormContent for initial mode: changed controls are written into the row
        /// whose key matches the first grid's active row. FieldKey receives Value and FieldData
        /// receives Text, and empty values become DBNull.
        /// </summary>
        private void SaveFormContent()
        {
            // Получаем текущую строку документа
            // Получаем первый контрол из коллекции гридов типа IControl
            UltraGridRow activeRow = ((WGrid)this.Controls.DocumentGridsList[0]).GetActiveRow();
            // The key column of the first relation identifies the row. The condition puts the cell
            // text in unquoted, for example "ROW_ID = 15", which fits numeric keys.
            string gridKeyFieldName = m_data.Relations[0].KeyField;

            if (activeRow == null || activeRow.Cells.IndexOf(gridKeyFieldName) < 0) return;

            if (!IsInitialDocument) return;

            // Получаем фильтр для текущего контрола
            string condition = string.Format("{0} = {1}", gridKeyFieldName, activeRow.Cells[gridKeyFieldName].Text);

            // Перебираем все элементы управления
            foreach (IControl control in Controls)
            {
                // Only controls flagged as changed are written. LoadFormContent clears the flag
                // after each fill, so untouched fields keep their stored values.
                if (control.IsChanged)
                {
                    // Select runs on the control's own alias table with the same key condition.
                    // Only the first matching row is updated, and a table with no match is
                    // skipped.
                    DataRow[] filteredRows = m_data.Values.Tables[control.Alias].Select(condition);
                    if (filteredRows.Length > 0)
                    {
                        if (!Misc.IsStringEmpty(control.FieldKey))
                        {
                            if (Misc.IsStringEmpty(control.Value))
                            {
                                filteredRows[0][control.FieldKey] = DBNull.Value;
                            }
                            else
                            {
                                filteredRows[0][control.FieldKey] = control.Value;
                            }
                        }

                        if (!Misc.IsStringEmpty(control.FieldData))
                        {
                            if (Misc.IsStringEmpty(control.Text))
                            {
                                filteredRows[0][control.FieldData] = DBNull.Value;
                            }
                            else
                            {
                                filteredRows[0][control.FieldData] = control.Text;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// "Заполняем" поля формы значениями
        /// </summary>
        public void FillForm()
        {
            // Any exception here is logged and shown with its message. The form stays partly
            // filled, and the handlers below stay unsubscribed if the failure came first.
            try
            {
                // An empty condition asks DocumentData for the default content, not a row chosen
                // by a grid key.
                LoadFormContent("");

                // Заполняем гриды данными из ds
                WGrid currGrid;
                // Each grid is bound to the DataTable named by its alias, so edits in a grid go
                // straight into m_data.Values. In initial mode the grids are read-only.
                foreach (IControl grid in Controls.DocumentGridsList)
                {
                    currGrid = grid as WGrid;
                    currGrid.DataSource = m_data.Values.Tables[currGrid.Alias];
                    currGrid.DataBind();
                    currGrid.AdjustColumns();
                    if (IsInitialDocument) currGrid.ReadOnly = true;
                }

                // Заполняем деревья данными из ds
                foreach (WTree tree in Controls.DocumentTreeList)
                {
                    // The tree is sorted by the relation's key field and linked to itself through
                    // the child field. A second table named by EventTable supplies events that are
                    // drawn on the nodes.
                    tree.FieldSort = m_data.Relations[tree.Alias].KeyField;
                    tree.FieldLinkSelf = m_data.Relations[tree.Alias].ChildField;
                    tree.DataSource = m_data.Values.Tables[tree.Alias];

                    // доп. таблицей "закрашиваем" ноды дерева
                    tree.EventsFieldSort = m_data.Relations[tree.EventTable].KeyField;
                    tree.Events = m_data.Values.Tables[tree.EventTable];

                    tree.DataBind();
                }

                // Предварительная подготовка к работе с детейлами одной таблицы
                if (IsInitialDocument)
                {
                    ((Controls.DocumentGridsList[0] as WGrid).ThisControl as UltraGrid).BeforeRowDeactivate += new CancelEventHandler(BeforeGridRowDeactivate);
                    ((Controls.DocumentGridsList[0] as WGrid).ThisControl as UltraGrid).AfterRowActivate += new EventHandler(AfterGridRowActivate);
                }

                // Subscribed only after content and bindings are in place, so filling the form
                // does not fire the upd handlers. Later row or control edits mark rows with upd =
                // "1".
                Data.RowChanged += new EventHandler(RowChangedHandler);
                Controls.ControlChanged += new ControlHandler(ControlChangedHandler);
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка при заполнении значениями контролов формы.", e);
                MessageBox.Show(e.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Before the grid leaves a row in initial mode, the form fields are written back into that
        /// row, but only once some control has been changed.
        /// </summary>
        private void BeforeGridRowDeactivate(object sender, CancelEventArgs e)
        {
            if (!IsInitialDocument || !m_changed) return;
            SaveFormContent();
        }

        /// <summary>
        /// After a new grid row becomes active, the form is refilled with that row's values, using
        /// the same key condition format as SaveFormContent.
        /// </summary>
        private void AfterGridRowActivate(object sender, EventArgs e)
        {
            if (!IsInitialDocument) return;
            // Получаем текущую строку документа
            UltraGridRow activeRow = ((WGrid)this.m_controls.DocumentGridsList[0]).GetActiveRow();
            string gridKeyFieldName = m_data.Relations[0].KeyField;

            if (activeRow == null || activeRow.Cells.IndexOf(gridKeyFieldName) < 0) return;

            LoadFormContent(string.Format("{0} = {1}", gridKeyFieldName, activeRow.Cells[gridKeyFieldName].Text));
        }

        /// <summary>
        /// Marks the edited data with upd = "1". For a grid or grid column, the upd cell of the
        /// edited grid row is set. For other controls, the first row of the control's alias table
        /// is set. Any exception, such as a missing table, is only logged.
        /// </summary>
        private void ControlChangedHandler(IControl sender, ControlHandlerArgs args)
        {
            if (m_isChangingHandler) return;

            m_changed = true;

            try
            {

                if (sender is WGrid || sender is WGridColumn)
                {
                    WGridEventArgs gridArgs = args.Argument as WGridEventArgs;
                    if (gridArgs == null || gridArgs.Row == null) return;
                    if (gridArgs.Row.Cells.IndexOf("upd") >= 0)
                    {
                        // Writing the cell raises ControlChanged again. The flag makes that nested
                        // call return at once.
                        m_isChangingHandler = true;
                        gridArgs.Row.Cells["upd"].Value = "1";
                        m_isChangingHandler = false;
                    }
                    return;
                }

                // Non-grid controls mark their whole table through Rows[0], so in a multi-row
                // table only the first row is flagged.
                DataTable table = Data.Values.Tables[sender.Alias];

                if (table.Rows.Count > 0 && table.Columns.IndexOf("upd") >= 0)
                    table.Rows[0]["upd"] = "1";
            }
            catch (Exception e)
            {
                ClientLogger.Error(string.Concat("Ошибка простановки upd=1 в ", sender), e);
            }
        }

        /// <summary>
        /// Reacts to row changes in m_data. Deleted, detached and unchanged rows are ignored, so
        /// only Added or Modified rows get UPD = "1".
        /// </summary>
        private void RowChangedHandler(object sender, EventArgs args)
        {
            if (m_isChangingHandler
                || !(sender is DataRow))
                return;

            try
            {
                DataRow changedRow = sender as DataRow;
                if (changedRow.RowState == DataRowState.Deleted
                    || changedRow.RowState == DataRowState.Detached
                    || changedRow.RowState == DataRowState.Unchanged
                    )
                    return;


                // DataColumnCollection name lookup ignores case, so the "upd" check and the "UPD"
                // write refer to the same column. The guard is set first because the write raises
                // the change event again.
                if (changedRow.Table.Columns.IndexOf("upd") >= 0)
                {
                    m_isChangingHandler = true;
                    changedRow["UPD"] = "1";
                }
                m_isChangingHandler = false;
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка простановки upd=1. ", e);
            }
        }

        /// <summary>
        /// Значения ключей (RowId) и отношений (в колонках маппинга) должны быть четко определены 
        /// и согласованы между собой.
        /// </summary>
        private void SetRelations()
        {
            // Relations are only re-linked when the DataSet contains a table named "alias".
            if (!m_data.Values.Tables.Contains("alias")) return;

            foreach (DataTable table in m_data.Values.Tables)
            {
                // Skipped are tables without a relation, budget classification tables, empty
                // relations and relations of table type 22.
                if ((!m_data.Relations.Contains(table.TableName))
                    || (m_data.Relations[table.TableName].TableType == TableType.BudgetClassification)
                    || (m_data.Relations[table.TableName].IsEmpty)
                    || (m_data.Relations[table.TableName].TableType == 22)
                    )
                    continue;

                Relation relation = m_data.Relations[table.TableName];

                foreach (DataRow row in table.Rows)
                {
                    // Every row of a child table takes its ChildField from the ParentField of the
                    // first row of the parent table. Child rows therefore always point at the
                    // current parent key, including after keys are negated by InitCopy.
                    row[relation.ChildField] = m_data.Values.Tables[relation.ParentTable].Rows[0][relation.ParentField];
                }
            }
        }


        /// <summary>
        /// Pulls each value control's content into m_data, skipping the same kinds of controls that
        /// LoadFormContent skips, since grids are already bound to the tables. Clearing ActiveCell
        /// afterwards leaves no grid with an active cell before the data is accepted.
        /// </summary>
        private void GetValuesFromControls()
        {

            foreach (ControlTemplate control in Controls)
            {
                if ((control is WTree) || (control is WTab) || (control is WGridColumn) || (control.ThisControl is Infragistics.Win.Misc.UltraLabel)
                    || (control.ThisControl is UltraGrid) || control.ThisControl is Infragistics.Win.Misc.UltraGroupBox) continue;

                ControlContent content = control.GetContent();
                m_data.SetContent(content, control);
            }

            foreach (WGrid grid in Controls.DocumentGridsList)
            {
                if (grid.ThisGrid != null)
                    grid.ThisGrid.ActiveCell = null;
            }
        }

        /// <summary>
        /// Returns false and logs at debug level when the header table index is beyond the table
        /// count, rather than throwing.
        /// </summary>
        public bool IsHdrTableContains(string columnName)
        {

            if (m_data.Values.Tables.Count <= m_headerIndex)
            {
                ClientLogger.Debug(string.Format("m_headerIndex={0} больше чем число таблиц m_data {1}, документа {2}", m_headerIndex, m_data.Values.Tables.Count, m_link));
                return false;
            }
            return m_data.Values.Tables[m_headerIndex].Columns.Contains(columnName);

        }

        /// <summary>
        /// Возвращает значение поля из заголовочной таблицы документа
        /// </summary>
        public object GetValueFromHdrTable(string fieldName)
        {
            // Two different empty results: null when the header table does not exist, DBNull when
            // the column is missing, the table has no rows or the cell is empty.
            if (m_data.Values.Tables.Count <= m_headerIndex)
            {
                ClientLogger.Debug(string.Format("m_headerIndex={0} больше чем число таблиц m_data {1}, документа {2}", m_headerIndex, m_data.Values.Tables.Count, m_link));
                return null;
            }

            // For a cached document, "canalitic" (in any case) returns a fixed label instead of
            // the column value: one label for new documents and a combined label for documents
            // that also exist on the server.
            if (fieldName.Equals("canalitic", StringComparison.InvariantCultureIgnoreCase) && IsCached)
            {
                if (IsNewDocument)
                    return "Локальный";

                return "Локальный,Серверный";
            }

            DataTable hdrTable = m_data.Values.Tables[m_headerIndex];
            if (hdrTable.Columns.Contains(fieldName) && hdrTable.Rows.Count > 0 && hdrTable.Rows[0][fieldName] != DBNull.Value)
            {
                return hdrTable.Rows[0][fieldName];
            }

            return DBNull.Value;
        }

        /// <summary>
        /// Возвращает значения полей документа, отображаемых в списке документов
        /// </summary>
        public Dictionary<string, object> GetDocumentListValues()
        {
            // Keys ignore case, so "SUMMA" and "summa" from two view fields count as the same key.
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

            if (m_schema.ViewFields == null)
            {
                ClientLogger.Error("В схеме не инициализирована информация о полях для списка [m_schema.ViewFields == null]");
                return values;
            }

            // Without these schema columns the lookups below cannot work, so an empty dictionary
            // is returned and the error is logged.
            if (!m_schema.ViewFields.Columns.Contains("obj_code") || !m_schema.ViewFields.Columns.Contains("field_data")
                || !m_schema.EditFields.Columns.Contains("visible") || !m_schema.EditFields.Columns.Contains("obj_code")
                || !m_schema.EditFields.Columns.Contains("field_data") || !m_schema.EditFields.Columns.Contains("field_alias"))
            {
                ClientLogger.Error("В схеме отсутствуют необходимые колонки");
                return values;
            }

            // Takes the text after the last '+' of a control source. For example x+"2.SUMMA"
            // yields "2.SUMMA" once the quotes, dots and spaces are trimmed.
            Regex sourceRegex = new Regex(@"^.*\+(.*)$");
            string aliasColumn = "field_alias";
            string objCodeColumn = "OBJ_CODE";
            string fieldDataColumn = "FIELD_DATA";
            string controlSourceColumn = "CONTROLSOURCE_EDIT";

            foreach (DataRow viewRow in m_schema.ViewFields.Rows)
            {
                string fieldData = viewRow[fieldDataColumn].ToString();
                // First route: an edit field with the same FIELD_DATA as the view field gives both
                // the table alias and the field name.
                DataRow[] editRows = m_schema.EditFields.Select(string.Format("{0}='{1}'", fieldDataColumn, fieldData));

                if (editRows.Length > 0)
                {
                    string alias = editRows[0][aliasColumn].ToString();
                    int aliasNum;
                    // A numeric alias n means the child table of Relations[n-1], the same mapping
                    // RebuildAliases applies to controls.
                    if (Int32.TryParse(alias, out aliasNum))
                        alias = m_data.Relations[aliasNum - 1].ChildTable;

                    // Dictionary.Add throws ArgumentException if two view rows yield the same key.
                    values.Add(fieldData, m_data.GetValueAsObject(fieldData, alias));
                    continue;
                }

                // Second route: match by OBJ_CODE. The value is read from the edit field's own
                // FIELD_DATA but stored under the view field's name.
                string objCode = viewRow[objCodeColumn].ToString();
                editRows = m_schema.EditFields.Select(string.Format("{0}='{1}'", objCodeColumn, objCode));

                if (editRows.Length > 0)
                {
                    string alias = editRows[0][aliasColumn].ToString();
                    int aliasNum;
                    if (Int32.TryParse(alias, out aliasNum))
                        alias = m_data.Relations[aliasNum - 1].ChildTable;

                    string editFieldData = editRows[0][fieldDataColumn].ToString();
                    values.Add(fieldData, m_data.GetValueAsObject(editFieldData, alias));
                }
                else if (!Misc.IsStringEmpty(viewRow[controlSourceColumn]))
                {
                    // Third route, used when neither match exists: the view row's
                    // CONTROLSOURCE_EDIT names the source, either directly or after a '+'.
                    string source = viewRow[controlSourceColumn].ToString();
                    if (sourceRegex.IsMatch(source))
                    {
                        source = sourceRegex.Matches(source)[0].Groups[1].Captures[0].Value;
                        source = source.Trim('"', '.', ' ');
                    }

                    // A source such as "2.SUMMA" reads field SUMMA from Relations[1].ChildTable.
                    // If the part before the dot is not a number, no value is added.
                    if (source.IndexOf('.') > -1)
                    {
                        string[] sourceParts = source.Split('.');
                        int aliasNum;
                        if (Int32.TryParse(sourceParts[0], out aliasNum))
                        {
                            values.Add(fieldData, m_data.GetValueAsObject(sourceParts[1], m_data.Relations[aliasNum - 1].ChildTable));
                        }
                    }
                    else
                    {
                        // A source without a dot is taken as a FIELD_DATA name. Here the edit
                        // field's alias is used as it stands, without the numeric mapping.
                        editRows = m_schema.EditFields.Select(string.Format("{0}='{1}'", fieldDataColumn, source));
                        if (editRows.Length > 0)
                        {
                            string alias = editRows[0][aliasColumn].ToString();
                            values.Add(fieldData, m_data.GetValueAsObject(source, alias));
                        }
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// see также GetValueFromHdrTable(string fieldName)
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="value"></param>
        public void SetValueToHdrTable(string fieldName, object value)
        {
            // Writes go through SetTableColumnValue, so the value goes into every row of the
            // header table, and a null value is stored as DBNull.
            if (m_data.Values.Tables.Count <= m_headerIndex)
            {
                ClientLogger.Debug(string.Format("m_headerIndex={0} больше чем число таблиц m_data {1}, документа {2}", m_headerIndex, m_data.Values.Tables.Count, m_link));
                return;
            }

            if (!m_data.Values.Tables[m_headerIndex].Columns.Contains(fieldName))
            {
                ClientLogger.Error(string.Format("Поле {0} не найдено в таблице hdr [индекс: {1}]", fieldName, m_headerIndex));
                return;
            }

            SetTableColumnValue(m_data.Values.Tables[m_headerIndex], fieldName, value);
        }

        #region Сохранение и загрузка на диск



        /// <summary>
        /// обновляемся не используя данные с сервера
        /// </summary>
        public void LoadFromCache()
        {
            // Пытаемся загрузить результат из файла
            if (!IsCached)
            {
                // A document that is not cached is logged and reported to the user, and its data
                // is left as it was.
                ClientLogger.Debug(string.Format("Документ не найден в кеше [линк: {0}]", m_link));
                MessageBox.Show("Ошибка загрузки документа из кэша", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            ClientLogger.Debug(string.Format("Загружаем документ из кэша [линк: {0}]", m_link));
            DocumentData loadedDocument = ObjectSerializer.Deserialize(DocPath, typeof(DocumentData)) as DocumentData;
            if (loadedDocument != null)
            {
                // The whole Values DataSet is replaced by the deserialised one. If deserialisation
                // gives null, the current values stay.
                m_data.Values = loadedDocument.Values;
            }
        }

        /// <summary>
        /// Fixed order: required-field check, pulling values from the controls, AcceptChanges, then
        /// SetRelations. It returns false only when a required value is missing, after the warning
        /// is shown. SetRelations runs after AcceptChanges, so the rows it rewrites are left in
        /// Modified state.
        /// </summary>
        private bool ApplyDocumentData(bool refreshDataFromControls)
        {
            if (refreshDataFromControls)
            {
                string message;
                if (!m_controls.CheckRequiredValues(out message))
                {
                    MessageBox.Show(message, "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                GetValuesFromControls();
            }

            m_data.Values.AcceptChanges();
            SetRelations();

            return true;
        }

        /// <summary>
        /// сохраняет документ в кэш
        /// </summary>
        public bool SaveToLocal(bool refreshDataFromControls)
        {
            // An initial document is never cached. It is saved straight to the server, and true is
            // returned only when the server reports no error.
            if (IsInitialDocument)
            {
                // The form fields are copied into the active grid row first, so the server script
                // includes the edits made on the current row.
                SaveFormContent();
                return Misc.IsStringEmpty(SaveToServer().ErrorText);
            }

            try
            {
                // A missing required value raises LocalSaved with Error, and no file is written.
                if (!ApplyDocumentData(refreshDataFromControls))
                {
                    OnLocalSaved(this, OperationResult.Error);
                    return false;
                }

                // Documents with isCacheable off (alias documents and initial documents) still
                // raise LocalSaved with Success, but no file is written.
                if (m_objectManagerParams.isCacheable)
                {
                    // серализуем данные в файл
                    ObjectSerializer.Serialize(DocPath, m_data);
                }

                OnLocalSaved(this, OperationResult.Success);
                return true;
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка локального сохранения документа", e);
            }

            OnLocalSaved(this, OperationResult.Error);
            return false;
        }

        /// <summary>
        /// Initial documents and documents without a list are never added. Schemas shown as a tree
        /// are added through HierarchicalDictionary instead of the plain list.
        /// </summary>
        public void AddDocumentToList()
        {
            if ((m_documentsList == null) || (IsInitialDocument)) return;

            if (HierarchicalDictionary.IsTreeView(m_schema))
            {
                HierarchicalDictionary.AddDocument(m_documentsList, this);
                return;
            }

            m_documentsList.AddDocument(this, true);
        }

        /// <summary>
        /// получает готовый скрипт сохранения, так же сохраняет файл и пишет в схему его имя и путь
        /// </summary>
        private string PrepareSaveQuery(global::KSCommon.Services.KSSmartService service, SaveDocumentResult result)
        {
            // In initial mode the script covers only the row of the first grid's active row,
            // selected by the same unquoted key condition as SaveFormContent. With no active row
            // an empty script is returned.
            if (IsInitialDocument)
            {
                // Получаем текущую строку документа
                UltraGridRow activeRow = ((WGrid)this.m_controls.DocumentGridsList[0]).GetActiveRow();
                string gridKeyFieldName = m_data.Relations[0].KeyField;

                if (activeRow == null || activeRow.Cells.IndexOf(gridKeyFieldName) < 0) return "";

                return m_data.GetSQLSaveScript(string.Format("{0} = {1}", gridKeyFieldName, activeRow.Cells[gridKeyFieldName].Text));
            }

            string docsDocsSQL = "";

            // Primary documents also carry a temporary #docsdocs table that holds the navigator
            // link of the document list. New primary documents first upload their file.
            if (m_schema.IsPrimaryDocumentSchema)
            {
                // m_documentsList must not be null for primary documents, since its NavigatorLink
                // is read here.
                string baseLink = m_documentsList.NavigatorLink;
                if (IsNewDocument)
                {
                    // The "filename" cell of the first row of table 1 holds the full local path of
                    // the file chosen for the new primary document.
                    string localPath = m_data.Values.Tables[1].Rows[0]["filename"].ToString();
                    if (!File.Exists(localPath))
                    {
                        result.ErrorText = string.Format("Первичный документ {0} не найден.\r\n Возможно он был перемещен или удален.", localPath);
                        return "";
                    }

                    FileInfo fileInfo = new FileInfo(localPath);

                    byte[] content;
                    // The whole file is read into memory. FileShare.Read lets other programs keep
                    // reading it while it is open here.
                    using (FileStream stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        content = new byte[stream.Length];
                        stream.Read(content, 0, content.Length);
                    }
                    // The service timeout is doubled for the upload call.
                    service.Timeout = 2 * SmartClientSettings.ServiceTimeout;
                    ClientLogger.Debug(String.Format("Сохраняем файл на сервер [л линк: {0}, р линк: {1}, путь: {2}, размер: {3}]",
                                                     Link, baseLink, fileInfo.FullName, content.Length));
                    byte[] packsContent = content;
                    // Compression is optional. The same setting is passed to AddPrimaryDocument,
                    // so the service is told whether the bytes are packed.
                    if (SmartClientSettings.CompressPrimary)
                    {
                        packsContent = Zipper.Compress(content);
                    }
                    ServerQueryResult addResult = service.AddPrimaryDocument(SmartClientSettings.ConnectionString, packsContent, fileInfo.Name, SmartClientSettings.CompressPrimary);

                    if (!addResult.Success)
                    {
                        ClientLogger.Error(String.Format("Ошибка сохранения первичного документа на сервисе. {0}", addResult.LogMessage));
                        result.ErrorText = addResult.LogMessage;
                        return "";
                    }

                    // After upload, "filename" keeps only the file name and "path" takes the
                    // server path returned by the service. Table 1 then accepts these changes.
                    string serverPath = addResult.Data as string;

                    m_data.Values.Tables[1].Rows[0]["filename"] = fileInfo.Name;
                    m_data.Values.Tables[1].Rows[0]["path"] = serverPath;
                    // Связка серверного документа с документом в схеме

                    m_data.Values.Tables[1].AcceptChanges();

                    // The document is added to the list here, after the upload and before the save
                    // script is sent.
                    AddDocumentToList();
                }

                long baseLinkValue;
                // Only a value that parses as Int64 is put into the SQL text. For example "15"
                // stays 15, while an empty or non-numeric link becomes NULL.
                string safeBaseLink = Int64.TryParse(baseLink, out baseLinkValue) ? baseLinkValue.ToString() : "NULL";
                docsDocsSQL = String.Format("CREATE TABLE #docsdocs ([LINK] Int) INSERT INTO #docsdocs ([LINK]) values ({0})", safeBaseLink);
            }

            // For non-primary documents docsDocsSQL is empty, so the script is just DocumentData's
            // save script plus a trailing space.
            return m_data.GetSQLSaveScript() + " " + docsDocsSQL;
        }

        public SaveDocumentResult SaveToServer()
        {
            SaveDocumentResult result = new SaveDocumentResult();

            try
            {
                ClientLogger.Debug(string.Format("Сохраняем документ на сервер [линк: {0}]", m_link));

                ServerGetResult serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (serviceResult.Success)
                {
                    // An empty script means PrepareSaveQuery could not go on. The result is
                    // returned unsent, carrying any ErrorText that PrepareSaveQuery set.
                    string saveScript = PrepareSaveQuery(serviceResult.Service, result);
                    if (Misc.IsStringEmpty(saveScript)) return result;

                    // The last argument is true for primary schemas and initial documents and
                    // false otherwise.
                    result = serviceResult.Service.SaveDocument(SmartClientSettings.ConnectionString,
                        m_schema.ObjectProperties.Code,
                        saveScript,
                        true,
                        m_schema.IsPrimaryDocumentSchema || IsInitialDocument
                    );
                }
                else
                {
                    result.ErrorText = serviceResult.UserMessage;
                }

                // The outcome is only logged. When ControlDocumentResult is present with State
                // below 2 and no link came back, an error is logged. Every other case logs the
                // returned link.
                if ((result.ControlDocumentResult != null) && (result.ControlDocumentResult.State < 2))
                {
                    if (Misc.IsStringEmpty(result.Link))
                    {
                        ClientLogger.Error(string.Format("Документ {0} не сохранен. Возвращенный линк == null. ", m_schema.ObjectProperties.Code));
                    }
                    else
                    {
                        ClientLogger.Debug(string.Format("Документ сохранен [реальный линк: {0}]", result.Link));
                    }
                }
                else
                {
                    ClientLogger.Debug(string.Format("Документ сохранен [реальный линк: {0}]", result.Link));
                }
            }
            catch (System.Web.Services.Protocols.SoapException se)
            {
                ClientLogger.Error("SoapException", se);
                result.ErrorText = se.Message;
            }
            catch (System.Net.WebException we)
            {
                ClientLogger.Error("WebException", we);
                result.ErrorText = we.Message;
            }
            catch (Exception e)
            {
                ClientLogger.Error("Exception", e);
                result.ErrorText = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Throws FileNotFoundException when there is no cache file, so callers check IsCached
        /// first. Failures to delete are logged and shown, and then false is returned.
        /// </summary>
        public bool DeleteFromCache()
        {
            if (!IsCached)
            {
                throw new FileNotFoundException(string.Format("Документ [link: {0}] не кэширован.", m_link), DocPath);
            }

            ClientLogger.Debug(string.Format("Удаляем документ [link: {0}] из кэша [{1}]", m_link, DocPath));
            try
            {
                File.Delete(DocPath);
                return true;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Не удалось удалить документ [link: {0}] из кэша.]", Link), ex);
                StringBuilder message = new StringBuilder();
                message.Append("Ошибка удаления локального документа");
                // The document number is added to the message only when the header has one.
                if (!Misc.IsStringEmpty(Number))
                {
                    message.AppendFormat(" № {0}", Number);
                }
                message.AppendFormat(". {0}", ex.Message);

                MessageBox.Show(message.ToString(), "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Requires the schema's RemoveObjectMethodSQL. Errors come back as a ServerResult rather
        /// than as exceptions. The connection string comes from the manager params filled in
        /// InitManagerParams.
        /// </summary>
        public ServerResult DeleteFromServer()
        {
            ClientLogger.Debug(String.Format("Удаляем документ {0} [link: {1}] с сервера",
                m_schema.ObjectProperties.Code,
                m_link)
            );

            try
            {
                if (Misc.IsStringEmpty(m_schema.RemoveObjectMethodSQL))
                {
                    ClientLogger.Error(string.Format("Не задано значение RemoveObjectMethodSQL для {0}", m_schema.ObjectProperties.Code));
                    return ServiceWrapper.GetResultObject(null, false, "Не задано значение RemoveObjectMethodSQL", "");
                }

                ServerGetResult serviceResult = ServiceWrapper.GetService(m_objectManagerParams.connectionString);
                if (!serviceResult.Success) return serviceResult;

                return serviceResult.Service.DeleteDocument(m_objectManagerParams.connectionString, m_schema.ObjectProperties.Link, m_link, m_schema.RemoveObjectMethodSQL);
            }
            catch (Exception ex)
            {
                ClientLogger.Error(String.Format("Ошибка при удалении документа [link: {0}] с сервера", m_link), ex);
                return ServiceWrapper.GetResultObject(null, ex);
            }
        }

        /// <summary>
        /// Order: tree schemas first prepare the delete through HierarchicalDictionary, then the
        /// cache file is removed and checked again. A new document is finished at that point. A
        /// server document also needs a Yes from the user and a successful DeleteFromServer.
        /// </summary>
        public bool Delete()
        {
            if (HierarchicalDictionary.IsTreeView(m_schema))
            {
                if (!HierarchicalDictionary.PrepareDelete(m_documentsList, Schema.CloseCode, m_link))
                    return false;
            }

            if (IsCached)
            {
                DeleteFromCache();
            }

            if (IsCached)
            {
                ClientLogger.Error("Ошибка удаления документа из кэша. После DeleteFromCache имеем IsCached==true");
                MessageBox.Show("Не удалось удалить локальный документ.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            if (IsNewDocument)
            {
                return true;
            }

            DialogResult result = MessageBox.Show("Документ находится на сервере, удалить?", "Сообщение.", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
                return false;

            ServerResult serviceResult = DeleteFromServer();
            // A true result from ShowErrMsg is treated as failure, so Delete returns false.
            if (CommonUtils.ShowErrMsg(serviceResult, "Ошибка удаления документа. "))
                return false;

            return true;
        }

        /// <summary>
        /// The cache file path is fixed here from the link at construction. LoadFromServerAsync
        /// recomputes it because copies change the link later.
        /// </summary>
        private void InitManagerParams()
        {
            m_objectManagerParams = new ObjectManagerParams();
            m_objectManagerParams.connectionString = SmartClientSettings.ConnectionString;
            m_objectManagerParams.fileName = GetDocumentPath(m_schema.ObjectProperties.Code, m_link);
        }

        /// <summary>
        /// загружает документ с сервера АСИНХРОННО, вызывается по новой схеме <seealso cref="BwLoadFromServer_RunWorkerCompleted"/>
        /// </summary>
        public void LoadFromServerAsync()
        {
            // Fills the manager params before the manager is prepared. operationArguments holds
            // the schema code and the link, which GetFromWebService reads, and isDownloadForced is
            // turned off.
            ClientLogger.Debug(String.Format("Загружаем документ {0} линк:{1} с сервера", m_schema.ObjectProperties.Code, m_link));

            string path = GetDocumentPath(m_schema.ObjectProperties.Code, m_link);
            m_objectManagerParams.fileName = path;
            m_objectManagerParams.isDownloadForced = false;
            m_objectManagerParams.operationArguments = new string[2];
            m_objectManagerParams.operationArguments[0] = m_schema.ObjectProperties.Code;
            m_objectManagerParams.operationArguments[1] = m_link;

            ObjectManager loader = ObjectManager.PrepareManager(this);
            if (loader == null)
            {
                ClientLogger.Debug("Загрузка документа отменена пользователем");
                OnLoaded(OperationResult.Canceled);       //отменяем загрузку, т.к. пользователь не дал разрешения загружать документ
                return;
            }
            loader.ObjectRecieved += BwLoadFromServer_RunWorkerCompleted;
            loader.GetManagedAsync();
        }

        /// <summary>
        /// Вызывается когда получен с сервера документ
        /// </summary>
        private void BwLoadFromServer_RunWorkerCompleted(IManagableObject managable, object data)
        {
            // Any result other than a DocumentData counts as an error and raises Loaded with
            // Error. On success only Values is taken over.
            DocumentData doc = data as DocumentData;

            if (doc == null)
            {
                ClientLogger.Error("Ошибка асинхронного получения документа с сервера. doc == null");
                OnLoaded(OperationResult.Error);
                return;
            }

            m_data.Values = doc.Values;

            OnLoaded(OperationResult.Success);
        }

        /// <summary>
        /// Raises Loaded with this document as sender. Copy handlers subscribed to Loaded continue
        /// from here.
        /// </summary>
        private void OnLoaded(OperationResult result)
        {
            if (Loaded != null)
                Loaded(this, result);
        }

        #endregion

        #region Копирование / Открытие новых
        /// <summary>
        /// Возвращает псевдо линк предполагая, что существующие не могут 
        /// иметь значения получаемые таким способом
        /// </summary>
        /// <remarks>Используется, например при открытии черновиков для редактирования</remarks>
        /// <returns></returns>
        private static string GetPseudoLink(bool shortLink)
        {
            // Example: with shortLink the value is Ticks % 32000, so links run from "-0" to
            // "-31999". Otherwise the range is "-0" to "-999999999". Two calls in the same tick
            // return the same link.
            DateTime now = DateTime.Now;
            if (shortLink)
            {
                return String.Format("-{0}", now.Ticks % 32000);
            }

            return String.Format("-{0}", now.Ticks % 1000000000);
        }

        /// <summary>
        /// Reports the copy result with this document as sender.
        /// </summary>
        private void OnCopied(OperationResult result)
        {
            if (Copied != null)
                Copied(this, result);
        }

        /// <summary>
        /// Lets DraftSchemaLoadComplete report the new draft document instead of this one.
        /// </summary>
        private void OnCopied(Document doc, OperationResult result)
        {
            if (Copied != null)
                Copied(doc, result);
        }

        /// <summary>
        /// The sender is the saved document. AfterLocalSavedAlias relies on this to find the alias
        /// document.
        /// </summary>
        private void OnLocalSaved(Document doc, OperationResult result)
        {
            if (LocalSaved != null)
                LocalSaved(doc, result);
        }

        /// <summary>
        /// Turns this Document object itself into the copy: after DocumentCopyLoaded it holds a new
        /// pseudo link and negated keys. The return value tells whether the source was already
        /// cached, and the copy result arrives through Copied.
        /// </summary>
        public bool CopyAsync(bool linkPrevDocument)
        {
            ClientLogger.Debug(String.Format("Копируем документ {0} линк:{1}", m_schema.ObjectProperties.Code, m_link));
            m_linkPrevDocumentCopy = linkPrevDocument;

            if (!IsCached)
            {
                m_cachedBeforeCopy = false;
                // The handler unsubscribes itself when it runs, so a later server load of this
                // document does not run the copy steps again.
                Loaded += DocumentCopyLoaded;
                LoadFromServerAsync();
            }
            else
            {
                m_cachedBeforeCopy = true;
                // A cached source is copied at once on the calling thread, with a null sender.
                DocumentCopyLoaded(null, OperationResult.Success);
            }

            return m_cachedBeforeCopy;
        }

        /// <summary>
        /// After a successful load, the values are reread from the cache file at DocPath. If the
        /// file did not exist before the copy, it is deleted at once, while DocPath still points at
        /// the source link, so only the copy is left.
        /// </summary>
        private void DocumentCopyLoaded(object sender, OperationResult result)
        {
            Loaded -= DocumentCopyLoaded;

            if (result != OperationResult.Success)
            {
                OnCopied(result);
                return;
            }

            // A failed LoadFromCache shows its own message and leaves the current values. The copy
            // then goes on from those values.
            LoadFromCache();

            if (!m_cachedBeforeCopy)
            {
                DeleteFromCache();
            }

            // обрабатываем документы пбн
            if (m_linkPrevDocumentCopy)
            {
                // PBNCopyInit runs before the link changes, so LINK_CLASS receives the source
                // document's link.
                PBNCopyInit();
                m_linkPrevDocumentCopy = false;
            }

            // A new link is needed before InitNewDocument, which only initialises headers for
            // links containing "-". As in the constructor, it is regenerated until no cached
            // draft has the same link.
            do
            {
                Link = GetPseudoLink(m_schema.IsPrimaryDocumentSchema); // Генерируем псевдолинк
            } while (IsDocCached(m_schema.ObjectProperties.Code, Link));

            // инициализируем новый документ
            InitNewDocument();

            // Runs after InitNewDocument has written the new link into the header. It then negates
            // keys and clears the number and row_id, which makes the copied rows new records.
            InitCopy();

            // Besides clearing change states, this reruns SetRelations, so child rows take the
            // parent values rewritten above.
            ApplyDocumentData(false); // очистит состояние измененности

            OnCopied(OperationResult.Success);
        }

        /// <summary>
        /// Applies only to schema code DOCUMENTS_GOS_NEED, compared ignoring case. The header's
        /// LINK, NUMBER, NAME and DATE are copied into the matching *_CLASS columns.
        /// </summary>
        private void PBNCopyInit()
        {
            // это копирование документа плана БУ 
            if (!m_schema.ObjectProperties.Code.Equals("DOCUMENTS_GOS_NEED", StringComparison.InvariantCultureIgnoreCase))
                return;

            //1.	Копируем в классификатор линк, номер, наименование и дату из заголовка документа 
            // (поля в базе LINK_CLASS, NUMBER_CLASS, NAME_CLASS, DATE_CLASS соответственно). 
            string[] srcFields = { "LINK", "NUMBER", "NAME", "DATE" };
            // The header table must have each of these columns and their _CLASS twins; a missing
            // column makes the DataRow indexer throw.
            foreach (string srcField in srcFields)
            {
                m_data.Values.Tables[m_headerIndex].Rows[0][srcField + "_CLASS"] = m_data.Values.Tables[m_headerIndex].Rows[0][srcField];
            }

            // A non-empty REG_NUMBER overwrites the NUMBER_CLASS just copied from NUMBER.
            if (m_data.Values.Tables[m_headerIndex].Rows[0]["REG_NUMBER"] != DBNull.Value && !Misc.IsStringEmpty(m_data.Values.Tables[m_headerIndex].Rows[0]["REG_NUMBER"]))
            {
                //2.	Номер регистрационного реквизита хранится как в документе в поле REG_NUMBER, 
                //но в классификаторе отражается в поле NUMBER_CLASS, поэтому при наличии регистрационного номера
                // он копируется в классификатор, а если его нет, то остается общий номер документа.
                m_data.Values.Tables[m_headerIndex].Rows[0]["NUMBER_CLASS"] = m_data.Values.Tables[m_headerIndex].Rows[0]["REG_NUMBER"];
            }
        }

        /// <summary>
        /// Prepares copied data for saving as new records: keys are negated along their relations,
        /// the header number is cleared, and every table that has a row_id column gets DBNull in
        /// that column on all rows.
        /// </summary>
        private void InitCopy()
        {
            // Отрицательные пэрэнт токены исключают возможность в процедурах сохранения 
            // отличить новые записи от новых записей скопированных документов
            // Отрицательные <row_id> для доп. табл.
            NegativizeKeyValues();

            /*  чтобы обработать случай, когда документ добавлен в базу, и мы не закрывая форму
           * тут же копируем его - после классификатора, перед шаблоном и пересчетом баланса
           * необходимо обнулять связку с таблицей hdr (линк,дата,ид)
           */
            SetValueToHdrTable("number", String.Empty);

            foreach (DataTable table in m_data.Values.Tables)
            {
                SetTableColumnValue(table, "row_id", null);
            }
        }

        /// <summary>
        /// Quietly does nothing for a null table or a missing column. A null value becomes DBNull,
        /// and the value is written into every row.
        /// </summary>
        private static void SetTableColumnValue(DataTable table, string columnName, object value)
        {
            if (table == null)
                return;

            if (!table.Columns.Contains(columnName))
                return;

            if (value == null)
                value = DBNull.Value;

            foreach (DataRow row in table.Rows)
            {
                row[columnName] = value;
            }
        }

        /// <summary>
        /// Обнуляет дату проводки (date_exec) в документе
        /// </summary>
        public void ClearDateExec()
        {
            // Requires at least one relation with a named child table. The date itself is cleared
            // through SetValueToHdrTable, which logs and skips when the header has no date_exec
            // column.
            if (m_data.Relations.Count == 0)
                return;

            string tableName = m_data.Relations[0].ChildTable;

            // Имя таблицы не определено
            if (Misc.IsStringEmpty(tableName))
            {
                ClientLogger.Error("Дата проводки не найдена");
                return;
            }

            // Устанавливаем date_exec = null
            SetValueToHdrTable("date_exec", DBNull.Value);
        }

        /// <summary>
        /// Passes a key change down the relations. For every relation whose parent is this table
        /// and field, child rows holding oldValue get newValue. Each change recurses with the child
        /// table and field, so grandchildren are updated before the child row. Example: header LINK
        /// 57 to "-57" makes child rows whose link column is '57' become "-57".
        /// </summary>
        private void NegativizeRelatedFields(string table, string field, string oldValue, string newValue)
        {
            for (int counter = 0; counter < m_data.Relations.Count; counter++)
            {
                if ((!Misc.IsStringEmpty(m_data.Relations[counter].ParentTable)) && (!Misc.IsStringEmpty(m_data.Relations[counter].ParentField)) &&
                    m_data.Relations[counter].ParentTable.Equals(table, StringComparison.InvariantCultureIgnoreCase) && m_data.Relations[counter].ParentField.Equals(field, StringComparison.InvariantCultureIgnoreCase))
                {
                    DataTable dtChild = Data.Values.Tables[m_data.Relations[counter].ChildTable];
                    DataRow[] childRows = dtChild.Select(String.Format("{0} = '{1}'", m_data.Relations[counter].ChildField, oldValue));

                    foreach (DataRow childRow in childRows)
                    {
                        // Для каждой найденной строки рекурсивно обрабатывам, что может на нее ссылаться
                        NegativizeRelatedFields(m_data.Relations[counter].ChildTable, m_data.Relations[counter].ChildField, oldValue, newValue);
                        childRow[m_data.Relations[counter].ChildField] = newValue;
                    }
                }
            }
        }

        /// <summary>
        /// изменяет значения тех полей отношений, которые не имеют значения
        /// </summary>
        private void NegativizeKeyValues()
        {
            // For each relation, every child row's key that does not start with "-" gets a minus
            // prefix, for example "120" becomes "-120", and a value already at "-120" stays. The
            // change is passed down with NegativizeRelatedFields.
            foreach (Relation relation in m_data.Relations)
            {
                DataTable dtParent = null;
                DataTable dtChild = null;

                if (!Misc.IsStringEmpty(relation.ParentTable))
                    dtParent = Data.Values.Tables[relation.ParentTable];

                if (!Misc.IsStringEmpty(relation.ChildTable))
                    dtChild = Data.Values.Tables[relation.ChildTable];

                // меняем подчиненную, запоминаем таблицы и поля, изменения которых рекурсивно передать самым верхним полям
                if (dtChild != null)
                {
                    foreach (DataRow row in dtChild.Rows)
                    {
                        // A null or DBNull key is read as an empty string, which does not start
                        // with "-" and so gets the prefix too.
                        string oldvalue = (row[relation.KeyField] != null) && (row[relation.KeyField] != DBNull.Value) ? row[relation.KeyField].ToString() : "";
                        if (!oldvalue.StartsWith("-"))
                        {
                            string newValue = String.Format("-{0}", oldvalue);       //добаляем отриц
                            row[relation.KeyField] = newValue;
                            NegativizeRelatedFields(relation.ChildTable, relation.KeyField, oldvalue, newValue);
                        }

                    }

                    // родительской (колонка может принимать только null и целочисленное), только явные ссылки
                    // таблиц может быть несколько, но не более одной строки в каждой таблице
                    if (dtParent != null)
                        foreach (DataRow row in dtParent.Rows)
                        {
                            // Parent fields are negated only when not empty, and only while the
                            // relation also has a child table. The descendants are updated before
                            // the parent cell itself.
                            string oldvalue = (row[relation.ParentField] != null) && (row[relation.ParentField] != DBNull.Value) ? row[relation.ParentField].ToString() : "";
                            if ((!Misc.IsStringEmpty(oldvalue)) && !oldvalue.StartsWith("-"))
                            {
                                string newValue = String.Format("-{0}", oldvalue);       //добаляем отриц
                                NegativizeRelatedFields(relation.ParentTable, relation.ParentField, oldvalue, newValue);
                                row[relation.ParentField] = newValue;
                            }
                        }
                }

            }

        }

        /// <summary>
        /// Only documents whose schema is not a draft schema can be copied to drafts; otherwise
        /// false is returned. True means the copy has started, and the new draft is reported
        /// through Copied as the sender.
        /// </summary>
        public bool CopyToDraftAsync(bool linkPrev)
        {
            ClientLogger.Debug(String.Format("Копируем документ {0} линк: {1} в черновики", m_schema.ObjectProperties.Code, m_link));

            // можно копировать в черновики только обычный документ
            if (CommonUtils.IsDraftSchema(m_schema))
                return false;

            m_linkPrevDocumentCopy = linkPrev;

            if (!IsCached)
            {
                m_cachedBeforeCopy = false;
                Loaded += CopyToDraftDocumentLoaded;
                LoadFromServerAsync();
            }
            else
            {
                m_cachedBeforeCopy = true;
                CopyToDraftDocumentLoaded(null, OperationResult.Success);
            }

            return true;
        }

        /// <summary>
        /// ивент обработчик загрузки документа, вызывается когда документ загружен из кэша либо с сервера
        /// </summary>
        private void CopyToDraftDocumentLoaded(object sender, OperationResult result)
        {
            // Unsubscribes first so that a later load of this document does not start another
            // draft copy.
            Loaded -= CopyToDraftDocumentLoaded;
            if (result != OperationResult.Success)
            {
                OnCopied(result);
                return;
            }

            LoadFromCache();

            if (!m_cachedBeforeCopy)
            {
                DeleteFromCache();
            }

            // загружаем схему черновика, чтобы перенести в черновик данные документа
            try
            {
                // The draft schema code is the document code with 'T' put before its second
                // underscore part. For example "DOC_PAY" becomes "DOC_TPAY". A code with no
                // underscore reports Error.
                char[] delims = { '_' };
                string[] codeParts = Schema.ObjectProperties.Code.Split(delims);
                if (codeParts.Length < 2)
                {
                    OnCopied(OperationResult.Error);
                    return;
                }

                codeParts[1] = String.Concat('T', codeParts[1]);
                string schemaCode = String.Join("_", codeParts);

                // The draft schema loads asynchronously. DraftSchemaLoadComplete continues the
                // copy once ObjectRecieved fires.
                ObjectManager schemaManager = ObjectManager.PrepareManager(DocumentSchema.PrepareSchema(schemaCode));

                if (schemaManager == null)
                {
                    OnCopied(OperationResult.Error);
                    return;
                }
                schemaManager.ObjectRecieved += DraftSchemaLoadComplete;
                schemaManager.GetManagedAsync();
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка копирования документа в черновики", ex);
                OnCopied(OperationResult.Error);
            }
        }

        /// <summary>
        /// Вызывается когда загружена схема черновика данного документа
        /// </summary>
        private void DraftSchemaLoadComplete(IManagableObject managable, object result)
        {
            // Builds a new draft, copies matching tables and columns from this document into it,
            // makes it a new copy, restores its object link, clears its posting date, saves it
            // locally and reports it through Copied.
            try
            {
                DocumentSchema draftSchema = managable as DocumentSchema;
                if (draftSchema == null)
                {
                    ClientLogger.Error("Ошибка получения схемы черновика draftSchema == null");
                    OnCopied(OperationResult.Error);
                    return;
                }

                // Link "0" gives the draft its own pseudo link, with a header already filled by
                // InitNewDocument.
                Document draftDocument = new Document(draftSchema, "0", null);
                if (m_linkPrevDocumentCopy)
                {
                    PBNCopyInit();
                    m_linkPrevDocumentCopy = false;
                }

                // The draft's relation handlers are set up before data is copied into its tables.
                draftDocument.Data.SetRelationHandlers();

                // запоминаем значение OBJECT черновика
                object objLinkValue = draftDocument.GetValueFromHdrTable("OBJECT");

                /* копируем все данные из текущего документа в черновик. Таблицы с такими же именами
                    * и имеющиеся в черновике могут содержать данные (например PAYMENT_ITEMS)
                    */
                foreach (DataTable sourceTable in m_data.Values.Tables)
                {
                    // таблица alias в черновик не переносится
                    if (sourceTable.TableName == "alias")
                    {
                        // The "alias" table is never copied, so the draft does not get the
                        // SetRelations trigger from the source.
                        continue;
                    }

                    // Tables the draft schema lacks are dropped.
                    if (!draftDocument.Data.Values.Tables.Contains(sourceTable.TableName))
                        continue;

                    DataTable destinationTable = draftDocument.Data.Values.Tables[sourceTable.TableName];
                    List<DataColumn> sourceColumns = new List<DataColumn>();

                    // находим колонки, которые есть и в черновике и в документе, но не пропускаем ссылки на документ
                    foreach (DataColumn column in sourceTable.Columns)
                    {
                        // The link column is never copied, so the draft keeps its own pseudo link
                        // instead of the source document's.
                        if ((!column.ColumnName.Equals("link", StringComparison.InvariantCultureIgnoreCase))
                            && (destinationTable.Columns.Contains(column.ColumnName)))
                            sourceColumns.Add(column);
                    }

                    for (int rowCounter = 0; rowCounter < sourceTable.Rows.Count; rowCounter++)
                    {
                        DataRow sourceRow = sourceTable.Rows[rowCounter];
                        // Rows the draft already has, such as the header row made by
                        // InitNewDocument, are overwritten in place. Only the extra source rows
                        // are added.
                        if (rowCounter < destinationTable.Rows.Count)
                        {
                            // для первых строк - заменяем существующую строку
                            foreach (DataColumn column in sourceColumns)
                            {
                                destinationTable.Rows[rowCounter][column.ColumnName] = sourceRow[column];
                            }
                        }
                        else
                        {
                            // создаем новую строку
                            DataRow newrow = destinationTable.NewRow();

                            foreach (DataColumn column in sourceColumns)
                            {
                                // Empty source values are stored as DBNull in the new rows.
                                // Overwritten rows take the source value as it is.
                                if (Misc.IsStringEmpty(sourceRow[column]))
                                {
                                    newrow[column.ColumnName] = System.DBNull.Value;
                                }
                                else
                                {
                                    newrow[column.ColumnName] = sourceRow[column];
                                }
                            }
                            destinationTable.Rows.Add(newrow);
                        }
                    }
                }

                // и "очищенный" документ считать НОВЫМ черновиком
                draftDocument.InitCopy();

                // восстанавливаем значение OBJECT черновика после копирования данных документа
                draftDocument.SetValueToHdrTable("object", objLinkValue);

                draftDocument.ClearDateExec();
                draftDocument.SaveToLocal(false);

                OnCopied(draftDocument, OperationResult.Success);
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка получения черновика-копии документа", ex);
                OnCopied(OperationResult.Error);
            }
        }
        #endregion

        /// <summary>
        /// Controls with no window or zero width or height lose TabStop and get no index. The tab
        /// pages are represented by the parent control of the first tab. The rest are sorted by
        /// TabOrderComparer and numbered from 0.
        /// </summary>
        public void BuildTabOrder()
        {
            TabOrderComparer comparer = new TabOrderComparer();
            List<System.Windows.Forms.Control> sortedControlsList = new List<Control>();

            // перебираем все ControlTemplate.
            // Добавляем контрол, если он не GridColumn
            foreach (ControlTemplate control in m_controls)
            {
                if (!(control is WGridColumn) && !(control is WTab))
                {
                    if (control.ThisControl == null || control.ThisControl.Width == 0 || control.ThisControl.Height == 0)
                    {
                        if (control.ThisControl != null)
                            control.ThisControl.TabStop = false;
                    }
                    else
                    {
                        sortedControlsList.Add(control.ThisControl);
                    }
                }
            }

            if (m_controls.DocumentTabsList.Count > 0)
            {
                Control tabParentControl = m_controls.DocumentTabsList[0].ThisControl.Parent;
                sortedControlsList.Add(tabParentControl);
            }

            // сортируем
            sortedControlsList.Sort(comparer);

            // вычисляем порядок
            for (int tabIndex = 0; tabIndex < sortedControlsList.Count; tabIndex++)
            {
                sortedControlsList[tabIndex].TabIndex = tabIndex;
            }
        }

        /// <summary>
        /// "освобождение" объекта, вызывается обычно при закрытии формы
        /// </summary>
        public void Close()
        {
            // Releases each control and leaves the document data untouched.
            if (m_controls == null)
                return;

            foreach (ControlTemplate control in m_controls)
                control.Release();
        }

        #region Alias
        /// <summary>
        /// подготовка объекта-документа.
        /// Вызывается по новой схеме
        /// </summary>
        private Document PrepareAliasDoc()
        {
            // Schema code from m_aliasCallParams[1]. GetManagedObject loads it while the caller
            // waits, and any failure returns null so the caller can report it.
            DocumentSchema schema = DocumentSchema.PrepareSchema(m_aliasCallParams[1]);
            ObjectManager documentLoader = ObjectManager.PrepareManager(schema);

            if (documentLoader == null)
                return null;

            if (documentLoader.GetManagedObject() == null)
                return null;

            Document doc = new Document(schema, "0", null);

            // пишем в таблицу приемник поля из таблицы источника
            // х<источник>,х<источник>,х<источник> ... - имена полей, с данными которых идет работа
            // <таблица приемник>.<поле>,<таблица приемник>.<поле> ... - имена колонок таблицы, в которые
            // необходимо записать данные
            string[] sourceFields = m_aliasCallParams[4].Split(',');
            // Source control codes and target "table.field" names are paired by position. For
            // example "X1,X2" with "hdr.A,hdr.B" puts X1's value into hdr.A and X2's into hdr.B.
            // Targets not in "table.field" form are skipped.
            string[] outFields = m_aliasCallParams[5].Split(',');

            // If the two lists differ in length, no values are copied and only the error is
            // logged.
            if (sourceFields.Length == outFields.Length)
            {
                for (int num = 0; num < sourceFields.Length; num++)
                {
                    string[] targetParts = outFields[num].Split('.');
                    if (targetParts.Length == 2)
                        doc.Data.SetValueAsObject(targetParts[1], targetParts[0],
                                                    Controls.GetControlValueByObjCode(sourceFields[num]));
                }
            }
            else
            {
                ClientLogger.Error(string.Format("Число контролов источников[{0}], не равно числу полей примеников {1}",
                                    m_aliasCallParams[4], m_aliasCallParams[5]));
            }

            // документ будет кэшироваться только после того, как будет сохранен
            doc.ManagerParams.isCacheable = false;
            // The save handler belongs to this parent document. When the alias document is saved
            // locally, its values flow back into this document's grid.
            doc.LocalSaved += AfterLocalSavedAlias;

            return doc;
        }

        /// <summary>
        /// Writes the saved alias document's values into a row of this document. It uses the row
        /// the alias document is bound to, or a new row in the grid named by m_aliasCallParams[0].
        /// It then binds document and row to each other so a later EditDocAlias reuses the
        /// document.
        /// </summary>
        private void AfterLocalSavedAlias(object savedDoc, OperationResult result)
        {
            try
            {
                Document aliasDocument = savedDoc as Document;

                if (aliasDocument == null)
                {
                    ClientLogger.Error("Ошибка сохранения alias. Doc == null");
                    return;
                }

                // The table pairs come from the current m_aliasCallParams, so an alias call made
                // while this document was still open changes where the saved values go.
                UltraGridRow row = aliasDocument.Parent as UltraGridRow;//по идее родителем может быть только строка грида, в которую нужно писать результат  
                if (row == null)
                {
                    WGrid grid = Controls[m_aliasCallParams[0]] as WGrid;

                    if (grid == null)
                    {
                        ClientLogger.Error(string.Format("Не найден грид {0} для сохранения alias'a", m_aliasCallParams[0]));
                        return;
                    }
                    row = grid.AddRow();//создаем строку в гриде
                }

                //m_aliasCallParams [2] - может содержать несколько таблиц разделенных запятыми
                string[] sourceTables = m_aliasCallParams[2].Split(',');
                // Source tables of the alias document and target tables of this document are
                // paired by position in the two comma lists.
                string[] outTables = m_aliasCallParams[3].Split(',');

                if (sourceTables.Length != outTables.Length)
                {
                    ClientLogger.Error(string.Format("Число таблиц источника [{0}] не равно числу таблиц приемника [{1}]", m_aliasCallParams[2], m_aliasCallParams[3]));
                    return;
                }

                DataRowView rowView = row.ListObject as DataRowView;

                if (rowView != null)
                {
                    for (int tableIndex = 0; tableIndex < outTables.Length; tableIndex++)
                    {
                        DataTable sourceTable = aliasDocument.Data.Values.Tables[sourceTables[tableIndex]];

                        if (sourceTable.Rows.Count == 0)
                            continue;

                        DataTable outTable = Data.Values.Tables[outTables[tableIndex]];

                        DataRow outRow;
                        // если строка грида принадлежит таблице приемнику, пишем в нее, иначе в первую строку таблицы приемника
                        bool isOurTable = (rowView.Row.Table == outTable);

                        // The grid row is written only when it belongs to the target table. For
                        // any other target table, the values go into its first row.
                        if (isOurTable)
                        {
                            outRow = rowView.Row;
                        }
                        else
                        {
                            outRow = outTable.Rows[0];
                        }

                        // переносим значения из сохраненного документа в строку приемника
                        foreach (DataColumn column in outRow.Table.Columns)
                        {
                            if (sourceTable.Columns.Contains(column.ColumnName))
                            {
                                outRow[column] = sourceTable.Rows[0][column.ColumnName];
                            }
                        }
                    }
                }

                // row.Tag lets EditDocAlias find this alias document again instead of building a
                // new one from the row values.
                aliasDocument.Parent = row;
                row.Tag = aliasDocument; //теперь документ будет связан конкретной строкой в гриде
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка редактирования Alias документа", ex);
            }

        }

        /// <summary>
        /// Stores the call parameters in a field that AfterLocalSavedAlias reads later, then opens
        /// the prepared alias document in a non-modal edit form.
        /// </summary>
        public void AddDocAlias(string[] callParams)
        {
            try
            {
                m_aliasCallParams = callParams;

                Document doc = PrepareAliasDoc();

                if (doc == null)
                {
                    ClientLogger.Error("Не удалось создать документ-alias");
                    MessageBox.Show("Ошибка открытия документа", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                FormEdit form = new FormEdit(doc);
                form.Show();
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка добавления нового счета в alias", ex);
            }

        }

        /// <summary>
        /// открывает для редактирования документ, связанный с активной строкой грида
        /// </summary>
        public void EditDocAlias(string[] callParams)
        {
            // Needs the grid named by callParams[0] with an active row. If the row's Tag already
            // holds an alias document, that document is reopened; otherwise a new one is built and
            // filled from the row.
            try
            {
                WGrid grid = Controls[callParams[0]] as WGrid;
                if (grid == null)
                {
                    ClientLogger.Error(string.Format("Не найден грид {0} для редактирования alias'a", callParams[0]));
                    return;
                }

                if (grid.ThisGrid == null || grid.ThisGrid.IsDisposed)
                {
                    ClientLogger.Error("Grid == null или Disposed");
                    return;
                }

                UltraGridRow row = grid.ThisGrid.ActiveRow;
                if (row == null)
                {
                    return;
                }

                // Stored only after the grid checks pass, so an early return leaves the previous
                // parameters in place.
                m_aliasCallParams = callParams;

                //на строке висит связанный документ
                Document doc = row.Tag as Document;

                // создаем документ и заполняем его из строки грида, если он еще не создан
                if (doc == null)
                {
                    doc = PrepareAliasDoc();

                    if (doc == null)
                    {
                        ClientLogger.Error("Не удалось создать документ-alias");
                        return;
                    }

                    doc.Parent = row;

                    DataRowView rowView = row.ListObject as DataRowView;

                    if (rowView != null)
                    {
                        string[] targetTableNames = m_aliasCallParams[3].Split(',');
                        string[] sourceTableNames = m_aliasCallParams[2].Split(',');

                        // Values go the other way from AfterLocalSavedAlias: from this document's
                        // grid row, or the first row of the target table, into the first row of
                        // the alias document's source table.
                        for (int tableNum = 0; tableNum < sourceTableNames.Length; tableNum++)
                        {
                            // The source table is the alias document's own; the target table, whose
                            // row the grid shows, is this document's.
                            DataTable sourceTable = doc.Data.Values.Tables[sourceTableNames[tableNum]];

                            if (sourceTable.Rows.Count == 0)
                                continue;

                            DataTable targetTable = Data.Values.Tables[targetTableNames[tableNum]];
                            DataRow targetRow;
                            // Tables are compared by name to decide whether the grid row itself is
                            // the target row.
                            bool isTableContained = (rowView.Row.Table.TableName == targetTable.TableName);
                            if (isTableContained)
                            {
                                targetRow = rowView.Row;
                            }
                            else
                            {
                                targetRow = targetTable.Rows[0];
                            }

                            // перебираем все колонки из полученной строки и присваиваем им значения
                            foreach (DataColumn column in sourceTable.Columns)
                            {
                                // Values from the grid row's view are taken first. Columns missing
                                // from it fall back to the target row, which in that case is the
                                // same data row.
                                if (isTableContained && rowView.Row.Table.Columns.Contains(column.ColumnName))
                                {
                                    sourceTable.Rows[0][column.ColumnName] = rowView[column.ColumnName];
                                }
                                else if (targetRow.Table.Columns.Contains(column.ColumnName))
                                {
                                    sourceTable.Rows[0][column.ColumnName] = targetRow[column.ColumnName];
                                }
                            }
                        }
                    }
                }

                FormEdit form = new FormEdit(doc);
                form.Show();
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка редактирования счета в alias", ex);
            }
        }
        #endregion

        /// <summary>
        /// Проверяет наличие в кэше документов
        /// </summary>
        /// <param name="mask">маска файлов либо код схемы</param>
        /// <param name="links">может содержать линки документов</param>
        /// <returns>Возвращает документы для которых не заполнены обязательные контролы, 0 - схема, 1..last - пары контрол / справочник</returns>
        public static string[][][] CheckLocalDocs(string mask, string[] links)
        {
            // An absent or empty cache folder gives an empty array without loading any schema.
            string docsDirPath = Mapper.DirPath(LOCAL_DOCS_ALIAS);
            List<string[][]> result = new List<string[][]>();

            if ((!Directory.Exists(docsDirPath)) || (Utils.GetDirectorySize(docsDirPath) == 0))
                return result.ToArray();

            // перебираем все файлы / возможно links будет содержать весь интересующий набор, не нужно повторно открывать документы
            List<string[]> localDocs = new List<string[]>();

            // Without links, every file that matches the mask is parsed. For "CODE#-12.xml",
            // splitting on '#' and '.' gives {"CODE", "-12", "xml"}, so entry 0 is the schema code
            // and entry 1 is the link.
            if ((links == null) || (links.Length == 0))
            {
                string[] files = Directory.GetFiles(docsDirPath, mask);
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);
                    // получаем код схемы
                    string[] nameParts = fileName.Split('#', '.');
                    // Names with neither '#' nor '.' are skipped.
                    if (nameParts.Length < 2)
                        continue;

                    localDocs.Add(nameParts);
                }
            }
            else
            {
                // With links given, mask is used as the schema code and only links that have a
                // cache file are checked.
                foreach (string link in links)
                {
                    if (IsDocCached(mask, link))
                        localDocs.Add(new string[]{mask, link});
                }
            }

            // Each cached document is loaded with its schema, gets controls without drawing, is
            // filled and checked. Only documents with problems are added to the result, with their
            // code and link entry first.
            foreach (string[] codeAndLink in localDocs)
            {
                DocumentSchema schema = DocumentSchema.PrepareSchema(codeAndLink[0]);
                ObjectManager documentLoader = ObjectManager.PrepareManager(schema);

                if (documentLoader != null && documentLoader.GetManagedObject() != null)
                {
                    // A link starting with "-" sets up a fresh header in the constructor, which
                    // LoadFromCache then replaces with the cached values.
                    Document doc = new Document(schema, codeAndLink[1], null);
                    doc.LoadFromCache();
                    doc.InitControlsCollection();
                    doc.FillForm();
                    List<string[]> emptyFields = doc.IsCorrectData();

                    // проверяем, если все ок - не пишем
                    if (emptyFields.Count > 0)
                    {
                        emptyFields.Insert(0, codeAndLink);
                        result.Add(emptyFields.ToArray());
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// вернет неправильные поля по справочникам, в парах control.Title, control.DictionaryCode
        /// </summary>
        private List<string[]> IsCorrectData()
        {
            // Lists dictionary controls whose value cannot be confirmed. A control counts when its
            // dictionary is cached but cannot be loaded, or when, with Filtered switched on, the
            // dictionary built from the control's text shows no rows. Grid columns, empty controls
            // and uncached dictionaries are not checked.
            List<string[]> result = new List<string[]>();

            foreach (ControlTemplate control in m_controls)
            {
                if (!Misc.IsStringEmpty(control.DictionaryCode) && !(control is WGridColumn))
                {
                    if ((!Misc.IsStringEmpty(control.Value)) || (!Misc.IsStringEmpty(control.Text)))
                    if (Dictionary.IsCached(control.DictionaryCode))
                    {
                        Dictionary dictionary = new Dictionary(control, control.Text);
                        // GetDictionary returning false counts as a bad value, the same as an
                        // empty filtered view.
                        if (!dictionary.GetDictionary())
                        {
                            result.Add(new string[] { control.Title, control.DictionaryCode });
                        }
                        else
                        {
                            // если словарь найден, проверим был ли в нем найден текст контрола
                            dictionary.Filtered = true;
                            if (dictionary.BindableView.Count == 0)
                            {
                                result.Add(new string[] { control.Title, control.DictionaryCode });
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// получает с сервера дополнительные атрибуты по значению контрола и записывает их в таблицу документа
        /// </summary>
        /// <param name="alias">номер таблицы документа, в которую записываются данные</param>
        /// <param name="cCode">код элемента управления, значение которого используется в запросе</param>
        public void SetAddAttr(string alias, string cCode)
        {
            // Here the alias is a direct index into Values.Tables, not a relation number. Bad
            // parameters throw, but the catch below logs them, so callers never see the exception.
            try
            {
                int aliasNum;
                if (!Int32.TryParse(alias, out aliasNum))
                {
                    ClientLogger.Error(string.Format("Неверный формат номера алиаса {0}", alias));
                    throw new Exception("Неверные параметры вызова");
                }

                if (Misc.IsStringEmpty(cCode))
                {
                    ClientLogger.Error("Пустой код контрола");
                    throw new Exception("Неверные параметры вызова");
                }

                // A code ending in "_h", in any case, names the control without that suffix and
                // uses its Value, for example "ACC_h" uses control ACC's Value. Otherwise the
                // control's Text is sent.
                bool useHiddenControl = cCode.EndsWith("_h", StringComparison.InvariantCultureIgnoreCase);
                string contrCode = cCode;
                if (useHiddenControl)
                {
                    contrCode = cCode.Substring(0, cCode.Length - 2);
                }

                IControl control = Controls[contrCode];
                if (control == null)
                {
                    ClientLogger.Error(string.Format("Не найден контрол{0}", contrCode));
                    throw new Exception("Неверные параметры вызова");
                }

                object val;
                if (useHiddenControl)
                {
                    val = control.Value;
                }
                else
                {
                    val = control.Text;
                }

                if (Misc.IsStringEmpty(val))
                {
                    return;
                }

                ServerGetResult serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (!serviceResult.Success) return;

                // An empty value returns early, before any service call. The service gets the
                // value as a string.
                ServerQueryResult queryResult = serviceResult.Service.SetAddAttr(SmartClientSettings.ConnectionString, val.ToString());

                if (!queryResult.Success)
                {
                    ClientLogger.Error(string.Format("Ошибка на сервисе при получении выборки. {0}", queryResult.LogMessage));
                    return;
                }

                if (queryResult.Data == null)
                {
                    ClientLogger.Debug("Сервис не вернул выборку данных");
                    return;
                }

                // Only the first returned row is used, and only its columns that exist in the
                // document table are written into that table's first row. An empty result throws,
                // and the catch logs it.
                DataTable table = Utils.UnPackData<DataTable>(queryResult.Data as byte[]);
                DataRow row = table.Rows[0];
                DataTable documentTable = Data.Values.Tables[aliasNum];
                foreach (DataColumn column in row.Table.Columns)
                {
                    if (documentTable.Columns.IndexOf(column.ColumnName) >= 0)
                    {
                        documentTable.Rows[0][column.ColumnName] = row[column];
                    }
                }
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка вызова SetAddAttr", ex);
            }
        }

        /// <summary>
        /// сохраняет и выполняет документ на сервере, возвращает результирующий DataSet
        /// </summary>
        public ServerResult SaveExecutableDocument()
        {
            // Пытаемся сохранить данные всех контролов
            if (!ApplyDocumentData(true))
            {
                // A failed required-field check returns a failed result with empty messages, since
                // the user has already seen the warning.
                return ServiceWrapper.GetResultObject(null, false, "", "");
            }

            // The script is built from values just pulled from the controls and accepted, so the
            // service runs exactly what the form shows.
            try
            {
                ServerGetResult serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (!serviceResult.Success) return serviceResult;

                string saveScript = m_data.GetSQLSaveScript();

                ServerQueryResult saveExDocResult = serviceResult.Service.SaveExecDoc(SmartClientSettings.ConnectionString,
                    m_schema.ObjectProperties.Code,
                    saveScript
                );

                if (!saveExDocResult.Success)
                {
                    ClientLogger.Error("Ошибка на сервисе при сохранени. " + saveExDocResult.LogMessage);
                }

                // The packed Data is unpacked into a DataSet even when the service reported
                // failure, so callers always get Data as a DataSet or whatever UnPackData returns
                // for it.
                saveExDocResult.Data = Utils.UnPackData<DataSet>(saveExDocResult.Data as byte[]);

                return saveExDocResult;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка сохранения и выполнения документа ", ex);
                return ServiceWrapper.GetResultObject(null, ex);
            }
        }

        /// <summary>
        /// открывает форму редактирования БК документа
        /// </summary>    
        public void ShowBk(string[] arguments)
        {
            // Defaults are mask 7 and insert allowed. Arguments are read only when exactly two are
            // given, and only "1" in the second one allows inserting rows.
            int mask = 7;
            bool canInsert = true;
            if (arguments != null && arguments.Length == 2)
            {
                bool isOk = Int32.TryParse(arguments[0], out mask);

                if (!isOk)
                {
                    ClientLogger.Error(String.Format("Ошибочное значение аргумента _видимость закладок_ [{0}]", arguments[0]));
                }

                int canInsertValue;
                isOk = Int32.TryParse(arguments[1], out canInsertValue);
                if (isOk)
                {
                    canInsert = (canInsertValue == 1);
                }
                else
                {
                    ClientLogger.Error(String.Format("Ошибочное значение аргумента _возможность добавления строк БК_ [{0}]", arguments[1]));
                }
            }

            // A first argument that does not parse sets mask to 0 through TryParse, so it fails
            // this 1 to 7 range check and the module is not opened.
            if (mask < 1 || mask > 7)
            {
                ClientLogger.Debug(
                    String.Format("Некорректное значение аругмента _видимость закладок_ [{0}]", mask)
                 );

                MessageBox.Show("Некорректные аргумент вызова модуля.", "Ошибка вызова модуля.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            int activeRowIndex = 0;
            FormBC form;
            // With grids, the first grid must have an active row, whose index is passed to the
            // form. Every grid's UpdateData is called and its active cell cleared before the modal
            // form opens.
            if (m_controls.DocumentGridsList.Count > 0)
            {
                if (((this.Controls.DocumentGridsList[0] as WGrid).ThisGrid).ActiveRow == null)
                {
                    MessageBox.Show("Необходимо выделить строку для редактирования БК.", "Сообщение", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                activeRowIndex = (this.Controls.DocumentGridsList[0] as WGrid).ThisGrid.ActiveRow.Index;

                foreach (WGrid grid in Controls.DocumentGridsList)
                {
                    grid.ThisGrid.UpdateData();
                    grid.ThisGrid.ActiveCell = null;
                }

                form = new FormBC(this, activeRowIndex, mask, canInsert, true);
            }
            else
            {
                form = new FormBC(this, activeRowIndex, mask, canInsert, false);
            }

            form.ShowDialog();
        }

        /// <summary>
        /// открывает форму бюджетного режима для колонки документа
        /// </summary>
        public void ViewBudgetMode(string[] args)
        {
            // аргументов может быть 1 2 3
            int argsCount = args.Length;
            // The column code and mode depend on how many arguments are given. Any other count
            // leaves both empty.
            string col = "";
            string mode = "";

            switch (argsCount)
            {
                // One argument: the column is built from the second '_' part of the schema code,
                // for example schema "DOC_PAY" with argument "5" gives COLUMN_DOC_PAY_5, and the
                // mode is "1".
                case 1:
                    string[] arr = Schema.ObjectProperties.Code.Split('_');
                    col = string.Format("COLUMN_DOC_{0}_{1}", arr[1], args[0]);
                    mode = "1";
                    break;
                // Two arguments: a numeric second argument is the mode and the column is built
                // from the first. Otherwise the second argument is the column itself and the mode
                // is "1".
                case 2:
                    int num;
                    if (Int32.TryParse(args[1], out num))
                    {
                        //args[0] = ID_GR; args[1] = LINK;
                        string[] arrr = Schema.ObjectProperties.Code.Split('_');
                        col = String.Format("COLUMN_DOC_{0}_{1}", arrr[1], args[0]);
                        mode = args[1];
                    }
                    else
                    {
                        col = args[1];
                        mode = "1";
                    }
                    break;
                // Three arguments: the third is the column and the second the mode. The first is
                // not used.
                case 3:
                    col = args[2];
                    mode = args[1];
                    break;

            }

            FormBudgetMode form = new FormBudgetMode(this, col, mode);
            form.ShowDialog();
        }

        /// <summary>
        /// включает/выключает подсчет сумм
        /// </summary>
        public void SetCalcState(bool enabled)
        {
            // Has no effect until Draw has created the macro processor.
            if (m_macroProcessor != null)
            {
                m_macroProcessor.SetCalculationsState(enabled);
            }
        }

        /// <summary>
        /// получает текущее значение
        /// </summary>
        /// <param name="alias">имя таблицы</param>
        /// <param name="field">имя поля/колонки</param>
        /// <returns>для полей, привязанных к FieldData - текст контрола, для колонок гридов и отсутствующих контролов - 
        /// значение из таблицы документа, для остальных - значение контрола</returns> 
        public object GetCurrentValue(string alias, string field)
        {
            // The control is found by table and field. A match on FieldData is checked before the
            // grid column case, so a column whose FieldData equals the field also returns its
            // Text.
            IControl ctrl = Controls.GetControl(alias, field);
            object val;
            if (ctrl != null)
            {
                if (ctrl.FieldData.Equals(field, StringComparison.InvariantCultureIgnoreCase))
                {
                    val = ctrl.Text;
                }
                else if (ctrl is WGridColumn) // для колонок читаем значение из таблицы
                {
                    val = Data.GetValueAsObject(field, alias);
                }
                else
                {
                    // если привязан то читаем значение
                    val = ctrl.Value;
                }
            }
            else
            {
                // если документ еще не построен формой, то читаем значения из табл.
                val = Data.GetValueAsObject(field, alias);
            }

            return val;
        }

        /// <summary>
        /// возвращает грид, привязанный к таблице схемы с указанным номером
        /// </summary>
        /// <param name="aliasNum">номер таблицы в наборе схемы</param>
        /// <returns>IControl, гарантированно грид</returns>
        public IControl SelectGrid(int aliasNum)
        {
            // aliasNum indexes Schema.ValuesSchema.Tables from zero, including table 0. The table
            // name is compared with each grid's alias ignoring case, and null is returned if no
            // grid matches.
            foreach (WGrid grid in Controls.DocumentGridsList)
            {
                // сравнение наименования таблицы из схемы и таблицы, к которой привязан грид
                if (String.Compare(Schema.ValuesSchema.Tables[aliasNum].TableName, grid.Alias, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    return grid;
                }
            }

            return null;
        }

        /// <summary>
        /// Has to be called before loading: the links go to the server with the load request, and
        /// turning off caching means nothing is written to the cache file. SaveToLocal then saves
        /// to the server instead.
        /// </summary>
        public void SetInitialMode(string[] links)
        {
            m_initialDocument = true;
            m_initialLinks = links;
            m_objectManagerParams.isCacheable = false;
        }

        /// <summary>
        /// args[0] is "n.FIELD" with n a 1-based relation number that gives the target table.
        /// args[1] is a 0-based index of the source table. args[2] is a mask with {COLUMN}
        /// placeholders and args[3] is the separator. Every source row is formatted and the results
        /// are joined into one text.
        /// </summary>
        public void bStringfDS(string[] args)
        {
            string[] arguments = args[0].Split('.');
            int tableIndex = Int32.Parse(arguments[0]);
            tableIndex--;
            arguments[0] = m_data.Relations[tableIndex].ChildTable;

            tableIndex = Int32.Parse(args[1]);
            DataTable table = m_data.Values.Tables[tableIndex];

            string mask = args[2];
            string joinString = args[3];
            // Regex.Split keeps captured groups in its result, so the column names sit at the odd
            // indexes that the loop walks in steps of two.
            Regex placeholderRegex = new System.Text.RegularExpressions.Regex(@"{([\w|\d]+)}", RegexOptions.IgnoreCase);
            string[] maskParts = placeholderRegex.Split(mask);
            string text = "";

            foreach (DataRow row in table.Rows)
            {
                string rowText = mask;
                for (int cur = 1; cur < maskParts.Length; cur += 2)
                {
                    object value = row[maskParts[cur].Trim()];
                    if (value == null || value == System.DBNull.Value)
                        value = "";

                    if (value is DateTime)
                        value = ((DateTime)value).ToString("dd.MM.yyyy");

                    rowText = rowText.Replace("{" + maskParts[cur] + "}", value.ToString());
                }
                text += rowText + joinString;
            }
            // Removes the trailing separator. Example: mask "{NUM}-{NAME}", rows (5, A) and (6,
            // B), separator ", " give "5-A, 6-B". DateTime values are formatted as dd.MM.yyyy and
            // DBNull as an empty string.
            if (!Misc.IsStringEmpty(text))
                text = text.Substring(0, text.Length - joinString.Length);

            // Without a control, the text goes straight into the table. A control bound to the
            // field by FieldData receives Text; otherwise it receives Value.
            ControlTemplate control = m_controls.GetControl(arguments[0], arguments[1]) as ControlTemplate;
            if (control == null)
            {
                m_controls.SetValueToTable(arguments[0], arguments[1], text);
            }
            else
            {
                // если поле по справочнику то значением может быть только id, текст необходимо перечитать
                if (control.FieldData.Equals(arguments[1], StringComparison.InvariantCultureIgnoreCase))
                {
                    control.Text = text;
                }
                else
                {
                    control.Value = text;
                }
            }
        }

        /// <summary>
        /// параметры загрузки документа менеджером объектов
        /// </summary>
        public ObjectManagerParams ManagerParams
        {
            // The same object is filled by InitManagerParams and LoadFromServerAsync. Alias and
            // initial documents change its isCacheable flag.
            get
            {
                return m_objectManagerParams;
            }
        }

        /// <summary>
        /// Reads the file named in the manager params. Unlike GetFromWebService, any failure or
        /// empty result returns null instead of throwing.
        /// </summary>
        public object GetFromFileCache()
        {
            ClientLogger.Debug(String.Format("Пытаемся загрузить докукмент из кэша [{0}].", m_objectManagerParams.fileName));
            try
            {
                DocumentData result = ObjectSerializer.Deserialize(m_objectManagerParams.fileName, typeof(DocumentData)) as DocumentData;
                ClientLogger.Debug(String.Format("Документ загружен из кэша."));

                if (result == null)
                {
                    ClientLogger.Debug(String.Format("Документ загружен, но пуст, возвращаем null."));
                    return null;
                }
                return result;
            }
            catch (Exception e)
            {
                ClientLogger.Error(String.Format("Ошибка при загрузке документа из кэша, возвращаем null [{0}].", m_objectManagerParams.fileName), e);
                return null;
            }
        }

        /// <summary>
        /// operationArguments must have been filled by LoadFromServerAsync. A failure reported by
        /// the service returns null, while exceptions are logged and thrown again to the caller.
        /// </summary>
        public object GetFromWebService(KSSmartService service)
        {
            ClientLogger.Debug(String.Format("Пытаемся загрузить документ через сервис [{0}]", ManagerParams));
            try
            {
                ServerResult serviceResult = service.GetDocumentValues(m_objectManagerParams.connectionString, m_objectManagerParams.operationArguments[0], m_objectManagerParams.operationArguments[1], m_initialDocument, m_initialLinks);

                if (!serviceResult.Success)
                {
                    ClientLogger.Debug(String.Format("Ошибка на сервисе при получении документа. {0}", serviceResult.LogMessage));
                    return null;
                }

                DocumentData result = new DocumentData();
                // The result carries only Values, unpacked from the packed bytes of the
                // ServerQueryResult.
                result.Values = Utils.UnPackData<DataSet>((serviceResult as ServerQueryResult).Data as byte[]);

                ClientLogger.Debug(String.Format("Документ загружен."));
                return result;
            }
            catch (Exception e)
            {
                ClientLogger.Error(String.Format("Ошибка загрузки документа, возвращаем null."), e);
                throw;
            }
        }

    }

}
