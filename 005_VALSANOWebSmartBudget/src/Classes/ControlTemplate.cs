namespace VALSANO.Web.SmartBudget.Classes {
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Infragistics.Win.Misc;
    using Infragistics.Win.UltraWinToolTip;
    using VALSANO.Web.SmartBudget.Interfaces;
    using VALSANO.Web.SmartBudget.KSBase;
    using VALSANO.Web.SmartBudget.KSPrimary;

    /// <summary>
    /// Шаблон элемента управления
    /// </summary>
    public class ControlTemplate : IControl, IDrawable, IDataCoordinates {

        #region Константы

        /// <summary>
        /// Величина сдвига левой границы контрола
        /// </summary>
        private const int ControlLeftOffset = 6;

        /// <summary>
        /// Величина сдвига верхней границы контрола
        /// </summary>
        private const int ControlTopOffset = 4;

        #endregion

        #region Методы

        /// <summary>
        /// Получить словарь свойств элемента
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        protected static StringDictionary GetPropertiesDictionary(string attributes) {
            // Null, empty or whitespace-only attributes give an empty dictionary, so callers never
            // get null.
            if (attributes == null || (attributes.Trim() == string.Empty)) {
                return new StringDictionary();
            }

            // One attribute per line, as name=value; carriage returns are removed so CRLF and LF
            // text parse alike.
            string[] allAttributes = attributes.Replace("\r", "").Split("\n".ToCharArray());
            string styleString = "";
            StringDictionary dict = new StringDictionary();
            foreach (string attribute in allAttributes) {
                // Splitting on '=' keeps only the part before a second '='; a line with no '=', such
                // as a blank line, has no second part and is skipped.
                string[] attribParts = attribute.Split('=');
                if (attribParts.Length < 2) {
                    continue;
                }
                // The style attribute is held back and split into its own entries below, so every
                // style setting becomes a plain key.
                if (Misc.IsStringsEqual(attribParts[0], "style")) {
                    styleString = attribParts[1].Trim('"');
                } else {
                    // Keys are lower-cased and "px" is stripped from values, so width="120px" is
                    // stored as width → 120. StringDictionary.Add throws on a duplicate key.
                    dict.Add(attribParts[0].Trim(' ').ToLower(), attribParts[1].Replace("\"", "").Replace("px", ""));
                }
            }
            // Style entries are "name:value" pairs split on ';'; "width: 80px; color:Red" gives
            // width → 80 and color → Red.
            string[] styles = styleString.Split(';');
            foreach (string style in styles) {
                string[] styleParts = style.Split(':');
                // Pieces without exactly one ':' are skipped, such as the empty piece after a
                // trailing ';'.
                if (styleParts.Length == 2) {
                    dict.Add(styleParts[0].Trim(' ').ToLower(), styleParts[1].Replace(" ", "").Replace("\"", "").Replace(
                        "px", ""));
                }
            }
            return dict;
        }

        #endregion

        #region Свойства

        #region Реализация интерфейса IControl

        /// <summary>
        /// Тип контрола
        /// </summary>
        public string AspType {
            get { return m_aspType; }
        }

        /// <summary>
        /// Код элемента
        /// </summary>
        public string ObjCode {
            get { return m_objCode; }
        }

        /// <summary>
        /// Класс элемента
        /// </summary>
        public string ClassName {
            get { return m_className; }
        }

        /// <summary>
        /// Атрибуты, содержащие расположения элемента на форме
        /// </summary>
        protected string Attributes {
            get { return m_attributes; }
        }

        /// <summary>
        /// Словарь атрибутов
        /// </summary>
        public StringDictionary AttributesDictionary {
            get { return m_attributesDictionary; }
        }

        /// <summary>
        /// Заголовок элемента
        /// </summary>
        public string Title {
            get { return m_title; }
        }

        /// <summary>
        /// Атрибуты, содержащие настройки заголовка элемента
        /// </summary>
        protected string LabelAttribs {
            get { return m_labelAttribs; }
        }

        #region Управление

        /// <summary>
        /// Элемент упраления отображаемый на форме
        /// </summary>
        public System.Windows.Forms.Control ThisControl {
            // A missing control is logged but still returned as null, so callers must handle null.
            get {
                if (m_control == null) {
                    ClientLogger.Error(
                        string.Format("Элемент управления <b>{0}-{1}</b> не найден на форме", m_objCode, m_title));
                }
                return m_control;
            }
        }

        public UltraLabel ControlLabel {
            get { return m_label; }
        }

        #endregion

        #region Свойства поля

        /// <summary>
        /// Псевдоним из таблицы STKFIELD
        /// </summary>
        public String Alias {
            get { return m_fieldAlias; }
            set { m_fieldAlias = value; }
        }

        /// <summary>
        /// Ключ
        /// </summary>
        public string FieldKey {
            get { return m_fieldKey; }
        }

        /// <summary>
        /// Реквизит
        /// </summary>
        public string FieldData {
            get { return m_fieldData; }
        }

        /// <summary>
        /// Может ли поле быть пустым
        /// </summary>
        public bool AllowEmpty {
            get { return m_allowEmpty; }
        }

        /// <summary>
        /// Длина поля
        /// </summary>
        public int MaxLength {
            get { return m_maxLength; }
            set
            {
                m_maxLength = value;
                ProcessMaxLength();
            }
        }

        /// <summary>
        /// В контроле нет данных
        /// </summary>
        public bool IsEmpty {
            get { return ((Text == null) || (Text.Trim() == "")); }
        }

        #endregion

        #region Работа с атрибутами

        /// <summary>
        /// Список контролов текущего документа
        /// </summary>
        public IControlsCollection DocumentControls {
            get { return m_controlsCollection; }
            set { m_controlsCollection = value; }
        }

        /// <summary>
        /// Расширяется вправо
        /// </summary>
        public bool ExtendRight {
            get { return m_extendRight; }
        }

        /// <summary>
        /// Расширяется вниз
        /// </summary>
        public bool ExtendBottom {
            get { return m_extendBottom; }
        }

        /// <summary>
        /// Подвигать вправо
        /// </summary>
        public bool MoveRight {
            get { return m_moveRight; }
        }

        /// <summary>
        /// Подвигать вниз
        /// </summary>
        public bool MoveBottom {
            get { return m_moveBottom; }
        }

        /// <summary>
        /// Кодконтрола-родителя
        /// </summary>
        public string ParentCode {
            get { return m_parentCode; }
        }

        public bool Enabled {
            get
            {
                // A disabled control stays disabled. With no NASTR_SHOW_DISABLE setting the
                // control's own state is used.
                if (!ThisControl.Enabled || Misc.IsStringEmpty(m_nastr_show_disable)) {
                    return ThisControl.Enabled;
                }
                // Only the first character of the setting counts. The control is enabled only when
                // it is 2. A non-digit parses to 0 and disables it.
                short showByCondition;
                short.TryParse(m_nastr_show_disable.Substring(0, 1), out showByCondition);
                return showByCondition == 2;
            }
            set { ThisControl.Enabled = value;}
        }

        /// <summary>
        /// Автоматический расчет строкового значения для выбранного списка
        /// </summary>
        public string AutoStrClaculation {
            get { return m_autoStrCalculation; }
        }

        /// <summary>
        /// Расчет формул для атрибута AutoNumCalculation
        /// </summary>
        public string AutoNumCalculation {
            get { return m_autoNumCalculation; }
        }

        /// <summary>
        /// Ссылка на объект расчета формулы
        /// </summary>
        public AutoCalculationBase CalculationObject
        {
            get { return m_calculationObject; }
            set { m_calculationObject = value; }
        }

        /// <summary>
        /// Кэшированное значение для контрола
        /// </summary>
        public StringDictionary CachedValue {
            get { return m_cachedValue; }
            set { m_cachedValue = value; }
        }

        /// <summary>
        /// Контрол был изменен пользователем 
        /// </summary>
        public bool IsChanged
        {
            get { return m_isChanged; }
            set { m_isChanged = value; }
        }

        /// <summary>
        /// Метод вызова справочника контрола
        /// </summary>
        public string ControlDictMethod {
            get { return m_controlDictMethod; }
        }

        /// <summary>
        /// Метод вызова контрола при потере контролом фокуса
        /// </summary>
        public string ControlLostFocusMethod {
            get { return m_controlLostFocusMethod; }
        }
        

        #endregion

        #region Работа со справочниками

        /// <summary>
        /// Код справочника для контрола
        /// </summary>
        public virtual string DictionaryCode {
            get { return m_dictionaryCode; }
        }

        /// <summary>
        /// Дополнительные параметры справочников
        /// </summary>
        public string DictionaryAddParameter {
            get { return m_dictionaryAddParameter; }
            set { m_dictionaryAddParameter = value; }
        }

        /// <summary>
        /// Список обновляемых при изменении контрола полей
        /// </summary>
        public string DictionaryFieldsList {
            get { return m_dictionary_fields_list; }
        }

        /// <summary>
        /// Список отображаемых в контроле полей
        /// </summary>
        public string DictionaryColumnList {
            get { return m_dictionary_columns_list; }
        }

        #endregion

        #region События

        /// <summary>
        /// Возникает при инициализации контрола
        /// </summary>
        public event EventHandler Initialized;

        /// <summary>
        /// Возниает при изменении контрола
        /// </summary>
        public event ControlHandler Changed;

        /// <summary>
        /// Возникает при вызове справочника с контрола
        /// </summary>
        public event ControlHandler CallDictionary {
            add { m_callDictionaryHandlersList.Add(value); }
            remove { m_callDictionaryHandlersList.Remove(value); }
        }

        /// <summary>
        /// Lost-focus and lookup handlers are kept in lists, not delegates, so CallHandlersList can
        /// collect each handler's Proceed answer.
        /// </summary>
        public event ControlHandler LostFocus {
            add { m_lostFocusHandlersList.Add(value); }
            remove { m_lostFocusHandlersList.Remove(value); }
        }

        #endregion

        #endregion

        #endregion

        #region Данные

        private readonly string m_nastr_show_disable;

        /// <summary>
        /// Цвет блокированных элементов
        /// </summary>
        protected readonly Color ReadonlyColor = Color.FromArgb(0xFF, 0xdd, 0xdd, 0xdd);

        /// <summary>
        /// Шаблон дочернего контрола
        /// </summary>
        protected ControlContent m_content;

        /// <summary>
        /// Код контрола, от которого зависит текущий контрол
        /// </summary>
        private string m_parentCode = "";

        /// <summary>
        /// Псевдоним из таблицы STKFIELD
        /// </summary>
        private string m_fieldAlias;

        /// <summary>
        /// Ключ таблицы
        /// </summary>
        private readonly string m_fieldKey;

        /// <summary>
        /// Реквизит таблицы
        /// </summary>
        private readonly string m_fieldData;

        /// <summary>
        /// Максимальная длина текстовой строки контрола
        /// </summary>
        private int m_maxLength;

        /// <summary>
        /// Контролы текущего документа
        /// </summary>
        private IControlsCollection m_controlsCollection;

        /// <summary>
        /// Растягивать вправо
        /// </summary>
        private bool m_extendRight;

        /// <summary>
        /// Растягивать вниз
        /// </summary>
        private bool m_extendBottom;

        /// <summary>
        /// Подвигать по необходимости вправо
        /// </summary>
        private bool m_moveRight;

        /// <summary>
        /// Подвигать по необходимости вниз
        /// </summary>
        private bool m_moveBottom;

        /// <summary>
        /// Метод, вызываемый после нажатия кнопки справочника контрола
        /// </summary>
        private readonly string m_controlDictMethod = "";

        /// <summary>
        /// Метод, вызываемый по событию LOST FOCUS контрола
        /// </summary>
        private readonly string m_controlLostFocusMethod = "";

        /// <summary>
        /// Можно оставлять пустым
        /// </summary>
        private bool m_allowEmpty = true;

        /// <summary>
        /// Тип элемента
        /// </summary>
        private readonly string m_aspType;

        /// <summary>
        /// Код элемента
        /// </summary>
        private readonly string m_objCode;

        /// <summary>
        /// Класс элемента
        /// </summary>
        private readonly string m_className;

        /// <summary>
        /// Атрибуты, содержащие расположения элемента на форме
        /// </summary>
        private readonly string m_attributes;

        /// <summary>
        /// Расчет формул для атрибута AutoStrCalculation
        /// </summary>
        private string m_autoStrCalculation = "";

        /// <summary>
        /// Словарь атрибутов
        /// </summary>
        private StringDictionary m_attributesDictionary;

        /// <summary>
        /// Заголовок эоемента
        /// </summary>
        private readonly string m_title;

        /// <summary>
        /// Атрибуты, содержащие настройки зголовка элемента
        /// </summary>
        private readonly string m_labelAttribs;

        /// <summary>
        /// Код справочника
        /// </summary>
        protected readonly string m_dictionaryCode;

        /// <summary>
        /// Дополнительный парметр справочника
        /// </summary>
        private string m_dictionaryAddParameter;

        /// <summary>
        /// Список полей для отображения в контроле
        /// </summary>
        private readonly string m_dictionary_fields_list;

        /// <summary>
        /// Список полей для обновления в карточке при изменении контрола
        /// </summary>
        private readonly string m_dictionary_columns_list;

        /// <summary>
        /// Элемент управления для отображения на форме
        /// </summary>
        protected System.Windows.Forms.Control m_control;

        /// <summary>
        /// Заголовок элемента управления для отображения на форме
        /// </summary>
        private Infragistics.Win.Misc.UltraLabel m_label;

        /// <summary>
        ///Расчет формул для атрибута AutoNumCalculation
        /// </summary>
        protected string m_autoNumCalculation;

        /// <summary>
        /// Ссылка на объект расчета формулы
        /// </summary>
        private AutoCalculationBase m_calculationObject;

        /// <summary>
        /// Сохраненные значение
        /// </summary>
        private StringDictionary m_cachedValue;

        /// <summary>
        /// Был ли контрол изменен пользователем
        /// </summary>
        private bool m_isChanged;
        #endregion

        #region Обработка длины поля

        /// <summary>
        /// Обработать изменение максимальной длины поля
        /// </summary>
        protected virtual void ProcessMaxLength() {}
        #endregion

    #region Доступ к значению контрола

    /// <summary>
    /// Значение контрола
    /// </summary>
    public object Value {
        // Value and Text need m_content, which InitControl creates; using them before that throws.
        get {
            if (m_content==null) {
                throw new InvalidOperationException(
                    "Невозможно получить значение не инициализированного контрола"
                    );
            }
            return GetValue();
        }
        set {
            if (m_content==null) {
                throw new InvalidOperationException(
                    "Невозможно присвоить значение не инициализированному контролу"
                    );
            }
            SetValue(value);
            // Setting Value or Text in code also raises Changed and marks the control as changed.
            OnChanged(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Получить преобразованное значение контрола
    /// </summary>
    /// <returns></returns>
    protected virtual object GetValue() {
        return m_content.Value;
    }
    /// <summary>
    /// Установить преобразованное значение контрола
    /// </summary>
    /// <param name="value"></param>
    protected virtual void SetValue(object value) {
        m_content.Value = value;
    }
    /// <summary>
    /// Строковое значение контрола
    /// </summary>
    public string Text {
        get {
            if (m_content==null) {
                throw new InvalidOperationException(
                    "Невозможно получить значение не инициализированного контрола"
                    );
            }
            return this.GetText();
        }
        set {
            if (m_content==null) {
                throw new InvalidOperationException(
                    "Невозможно присвоить значение не инициализированному контролу"
                    );
            }
            SetText(value);
            OnChanged(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Получить текстовую строку контрола
    /// </summary>
    /// <returns></returns>
    protected virtual string GetText() {
        return m_content.Text;
    }
    /// <summary>
    /// Установить текстовую строку контрола
    /// </summary>
    protected virtual void SetText(string text) {
        m_content.Text = text;
    }
    #endregion

    #region Загрузка и возврат содержимого контрола

    /// <summary>
    /// Заполнить контрол значениями
    /// </summary>
    /// <param name="controlContent"></param>
    public void SetContent(ControlContent controlContent) {
        // Null content is rejected before it is copied. Loading content raises Changed like a user
        // edit.
        if (controlContent == null) {
            throw new ArgumentNullException("controlContent", "Указано не инициализированное значение controlContent");
        }
        SetControlContent(controlContent);
        OnChanged(this, EventArgs.Empty);
    }
    
    /// <summary>
    /// Получить информацию контрола
    /// </summary>
    /// <returns></returns>
    public virtual ControlContent GetContent() {
        return m_content;
    }
    #endregion

    #region Стиль отобаржения контрола
    /// <summary>
    /// Установить цвет фона контрола, доступного только для чтения
    /// </summary>
    protected virtual void SetReadonlyColor() {
    }

    #endregion

    #region Создание и инициализация

    /// <summary>
    /// Конструктор
    /// </summary>
    public ControlTemplate(DataRow dataRow) {
        // FIELD_ALIAS, FIELD_DATA, FIELD_KEY, ASPTYPE, OBJ_CODE, CLASS_NAME, ATTRIBUTES, TITLE and
        // the DICTIONARY columns must exist in the row or the indexer throws. Only the columns
        // checked with Contains are optional.
        m_fieldAlias   = dataRow["FIELD_ALIAS"].ToString().Trim();
        m_fieldData    = dataRow["FIELD_DATA"].ToString().Trim();
        m_fieldKey     = dataRow["FIELD_KEY"].ToString().Trim();
        // Type, code and class are lower-cased so later comparisons ignore case.
        m_aspType      = dataRow["ASPTYPE"].ToString().Trim().ToLower();
        m_objCode      = dataRow["OBJ_CODE"].ToString().Trim().ToLower();
        m_className    = dataRow["CLASS_NAME"].ToString().Trim().ToLower();
        m_attributes   = dataRow["ATTRIBUTES"].ToString().Trim();
        m_title        = dataRow["TITLE"].ToString().Trim();
        // Without the column the setting defaults to "2", which leaves the control enabled.
        m_nastr_show_disable = dataRow.Table.Columns.Contains("NASTR_SHOW_DISABLE")
                                   ? dataRow["NASTR_SHOW_DISABLE"].ToString()
                                   : "2";

        if (dataRow.Table.Columns.Contains("LABEL_ATTRIBUTES")) {
            m_labelAttribs = dataRow["LABEL_ATTRIBUTES"].ToString().Trim();
        }
        m_dictionaryCode          = dataRow["DICTIONARY"].ToString().Trim();
        m_dictionaryAddParameter  = dataRow["DICTIONARY_ADD_PARAMETERS"].ToString().Trim().ToLower();
        // Spaces are removed from the field and column lists, so "A, B" is stored as "A,B".
        m_dictionary_fields_list  = dataRow["DICTIONARY_FIELDS_LIST"].ToString().Trim().Replace(" ", "");
        m_dictionary_columns_list = dataRow["DICTIONARY_COLUMNS_LIST"].ToString().Trim().Replace(" ", "");
        if (dataRow.Table.Columns.Contains("CONTROL_DICT_METHOD")) {
            m_controlDictMethod = dataRow["CONTROL_DICT_METHOD"].ToString().Trim();
        }

        if (dataRow.Table.Columns.Contains("CONTROL_LOST_FOCUS")) {
            m_controlLostFocusMethod = dataRow["CONTROL_LOST_FOCUS"].ToString().Trim();
        }
    }

    /// <summary>
    /// Отрисовать контрол на форме
    /// </summary>
    /// <param name="container"></param>
    public virtual void Draw(System.Windows.Forms.Control container) {
        Draw(container, null);
    }
    /// <summary>
    /// Отрисовать контрол на форме
    /// </summary>
    /// <param name="container"></param>
    /// <param name="toolTipManager"></param>
    public virtual void Draw(System.Windows.Forms.Control container, UltraToolTipManager toolTipManager) {
        // The control is named by its object code so it can be found in the container by name.
        ThisControl.Name = m_objCode;
        // The label is added before the control, so it comes earlier in the container's child
        // order.
        DrawLabel(container);
        container.Controls.Add(ThisControl);

        // The tooltip shows the title only when a tooltip manager is passed and already has an
        // entry for the control.
        if (toolTipManager != null) {
            UltraToolTipInfo ttInfo = toolTipManager.GetUltraToolTip(ThisControl);
            if (ttInfo != null) {
                ttInfo.ToolTipText = m_title;
            }
        }
    }

    /// <summary>
    /// Проинициализировать атрибуты контрола
    /// </summary>
    public void InitControl() {
        // Content is created before the attributes are applied, so Value and Text work from here
        // on.
        m_content = new ControlContent();
        m_attributesDictionary = GetPropertiesDictionary(m_attributes);
        SetControlAttribs(m_attributesDictionary, m_control);
        // Initialized handlers see the control at its configured position, before the offsets
        // below shift it.
        OnInitialized();
        if (m_control != null) {
            // Moves the control by the same 6/4 pixel offset given to its label, so a Left=100
            // setting becomes 106.
            m_control.Left += ControlLeftOffset;
            m_control.Top += ControlTopOffset;
        }
    }

    /// <summary>
    /// Проинициализировать атрибуты контрола
    /// </summary>
    protected void SetControlAttribs(StringDictionary attributesDictionary,
                                     System.Windows.Forms.Control ctrl) {
        // The order matters: reflected properties first, then the flags read from strings.
        // SetReflectedControlAttribs reads Enabled, which needs the control to exist.
        SetReflectedControlAttribs(attributesDictionary, ctrl);
        SetStringControlAttribs(attributesDictionary);
        SetReadonlyColor();
    }

    /// <summary>
    /// Установить значения свойств контрола, одноименных атрибутам
    /// </summary>
    private void SetReflectedControlAttribs(StringDictionary attributesDictionary,
                                            System.Windows.Forms.Control ctrl) {
        if (attributesDictionary == null || attributesDictionary.Count == 0 || ctrl == null) {
            return;
        }
        // Every writable control property whose lower-cased name matches a key is set from that
        // key's value. For example, width=120 sets Width.
        foreach (PropertyInfo property in ctrl.GetType().GetProperties()) {
            string propertyName = property.Name.ToLower();
            if (!property.CanWrite || !attributesDictionary.ContainsKey(propertyName)) {
                continue;
            }
            string attribValue = attributesDictionary[propertyName];
            Type propertyType = property.PropertyType;
            // Colours are resolved by name only, so "Red" works; a name not known to
            // Color.FromName gives a colour that has no effect.
            if (propertyType == typeof(Color)) {
                property.SetValue(ctrl, Color.FromName(attribValue), null);
            }
            // Integer values that fail to convert are ignored and the property keeps its value.
            // Short and bool values that fail to convert throw.
            if (propertyType == typeof(int)) {
                try {
                    property.SetValue(ctrl, Convert.ToInt32(attribValue.TrimEnd('"')), null);
                } catch {
                }
            }
            if (propertyType == typeof(short)) {
                property.SetValue(ctrl, Convert.ToInt16(attribValue), null);
            }
            if (propertyType == typeof(string)) {
                // Bold tags are removed from string values, as they are from the title.
                property.SetValue(ctrl, attribValue.Replace("<b>", "").Replace("</b>", ""), null);
            }
            if (propertyType == typeof(bool)) {
                property.SetValue(ctrl, Convert.ToBoolean(attribValue.Trim('"')), null);
            }
        }
        // Runs after the reflected settings so the NASTR_SHOW_DISABLE rule can override any
        // enabled attribute.
        ctrl.Enabled = Enabled;
    }

    /// <summary>
    /// Установить настройки контрола, заданные строковыми атрибутами
    /// </summary>
    private void SetStringControlAttribs(StringDictionary attributesDictionary) {
        if (attributesDictionary == null) {
            return;
        }
        char[] quotes = new char[] { '"' };
        int fieldLength;
        // The parser lower-cases keys, and StringDictionary also compares keys without regard to
        // case, so these mixed-case lookups still find them.
        if (attributesDictionary.ContainsKey("FieldLen") && int.TryParse(attributesDictionary["FieldLen"], out fieldLength)) {
            m_maxLength = fieldLength;
        }
        if (attributesDictionary.ContainsKey("AllowEmpty")) {
            // A field is required only when AllowEmpty is "false"; any other value, or a missing
            // key, allows empty.
            m_allowEmpty = attributesDictionary["AllowEmpty"].Trim(quotes).Trim().ToLower() != "false";
        }
        if (attributesDictionary.ContainsKey("parentControl")) {
            m_parentCode = attributesDictionary["parentControl"].Trim(quotes);
        }
        if (attributesDictionary.ContainsKey("ExtendToRight")) {
            m_extendRight = attributesDictionary["ExtendToRight"].Trim(quotes).Trim().ToLower() == "true";
        }
        if (attributesDictionary.ContainsKey("ExtendToBottom")) {
            m_extendBottom = attributesDictionary["ExtendToBottom"].Trim(quotes).Trim().ToLower() == "true";
        }
        if (attributesDictionary.ContainsKey("MoveToRight")) {
            m_moveRight = attributesDictionary["MoveToRight"].Trim(quotes).Trim().ToLower() == "true";
        }
        if (attributesDictionary.ContainsKey("MoveToBottom")) {
            m_moveBottom = attributesDictionary["MoveToBottom"].Trim(quotes).Trim().ToLower() == "true";
        }
        // Reads the AttributesDictionary property, which is the m_attributesDictionary field, not
        // the passed dictionary. For label attributes that is the control's own dictionary.
        if (AttributesDictionary.ContainsKey("AutoStrCalculation")) {
            m_autoStrCalculation = AttributesDictionary["AutoStrCalculation"];
        }
        if (attributesDictionary.ContainsKey("AutoNumCalculation")) {
            m_autoNumCalculation = attributesDictionary["AutoNumCalculation"];
        }
        // The label has no flags of its own. When m_control is null there is nothing to hook the
        // border or anchors to.
        if (m_control == null) {
            return;
        }
        if (!AllowEmpty) {
            // Required fields get a green one-pixel border, drawn on every paint.
            ThisControl.Paint += ThisControl_OnPaint;
        }
        // Controls may stretch, so the extend flags are used here.
        ThisControl.Anchor = GetControlAnchors(true);
    }

    /// <summary>
    /// Метод нарисует на заданном контроле границы,
    /// показывающие допустимость пустоты в контроле
    /// </summary>
    private void ThisControl_OnPaint(object sender, PaintEventArgs e)
    {
      int borderSize = 1;
      System.Windows.Forms.Control placeholder = sender as System.Windows.Forms.Control;
      // A new pen is created on every paint and disposed after drawing.
      Pen borderPen = new Pen(Color.FromArgb(255, 0, 190, 0));
      borderPen.Width = borderSize;
      // The rectangle is inset by 1 pixel on each side: a 100×20 control gets a frame at (1,1)
      // that is 98×18.
      e.Graphics.DrawRectangle(borderPen, borderSize, borderSize, placeholder.Size.Width - (2 * borderSize), 
          placeholder.Size.Height - (2 * borderSize));
      borderPen.Dispose();
    }

    /// <summary>
    /// Отрисотвать метку на форме
    /// </summary>
    /// <param name="placeHolder"></param>
    private void DrawLabel(System.Windows.Forms.Control placeHolder) {
        m_label = new UltraLabel();
        m_label.WrapText = false;
        m_label.BackColor = Color.Transparent;
        m_label.Appearance.TextVAlign = Infragistics.Win.VAlign.Middle;

        m_label.Text = m_title.Replace("<b>", "")
                              .Replace("</b>", "").Trim(' ');

        StringDictionary dict = GetPropertiesDictionary(m_labelAttribs);
        // The label's own attributes position and size it.
        SetControlAttribs(dict, m_label);

        // Required fields get a bold brown caption.
        if (!AllowEmpty) {
            m_label.Appearance.FontData.Bold = Infragistics.Win.DefaultableBoolean.True;
            m_label.Appearance.ForeColor = Color.Brown;
        }

        m_label.Left += ControlLeftOffset;
        m_label.Top += ControlTopOffset;

        // The graphics handle is released in finally even if measuring fails.
        Graphics g = m_label.CreateGraphics();
        try {
            Font labelFont;
            if (AllowEmpty) {
                labelFont = m_label.Font;
            } else {
                // Required captions are measured in bold, the font they are drawn in, so the width
                // fits.
                labelFont = new Font(m_label.Font, FontStyle.Bold);
            }
            SizeF realLabelSize = g.MeasureString(m_label.Text, labelFont);
            // The bold font made only for measuring is released; the label's own font stays.
            if (!AllowEmpty) {
                labelFont.Dispose();
            }
            // Since WrapText is false, the label is always resized to fit its text, plus one
            // pixel. For example, a measured 73.6 becomes 74.
            if (m_label.Width > realLabelSize.Width ||
                (!m_label.WrapText && realLabelSize.Width > m_label.Width)) {
                m_label.Width = (int) realLabelSize.Width + 1;
                m_label.Height = (int) realLabelSize.Height + 1;
            }
        } finally {
            if (g != null) {
                g.Dispose();
            }
        }
        // Captions move with their control but never stretch.
        m_label.Anchor = GetControlAnchors(false);
        // The label is placed only when it has its own attributes and the title is not empty.
        // Otherwise it is built but never shown.
        if (dict != null && (dict.Count > 0 && !string.IsNullOrEmpty(m_title))) {
            placeHolder.Controls.Add(m_label);
        }
    }

    /// <summary>
    /// Установить анкоры для контрола
    /// </summary>
    /// <returns></returns>
    private AnchorStyles GetControlAnchors(bool withExtend) {
        AnchorStyles cntrlAnchors;
        // Right or left and bottom or top are picked by the Move flags. With withExtend, an Extend
        // flag adds the opposite edge so the control stretches.
        if (MoveRight) {
            cntrlAnchors = AnchorStyles.Right;
        } else {
            cntrlAnchors = AnchorStyles.Left;
        }
        if (MoveBottom) {
            cntrlAnchors |= AnchorStyles.Bottom;
        } else {
            cntrlAnchors |= AnchorStyles.Top;
        }
        if (withExtend) {
            if (ExtendRight) {
                cntrlAnchors |= AnchorStyles.Right;
            }
            if(ExtendBottom) {
                cntrlAnchors |= AnchorStyles.Bottom;
            }
        }
        return cntrlAnchors;
    }

    ///<summary>
    /// Строковая информация об атрибутах
    ///</summary>
    ///<returns></returns>
    protected virtual string GetToolTipString() {
        return string.Format(
            "AspType: [{0}]\r\nObjCode: [{1}]\r\nClassName: [{2}]\r\nAttributes: [{3}]\r\n" 
            + "Title: [{4}]\r\nLabelAttribs: [{5}]\r\nDictionary: [{6}]\r\nFieldAlias: [{7}]\r\n"
            + "FieldData: [{8}]\r\nFieldKey: [{9}]\r\nDictionaryAddParametr: [{10}]\r\n"
            + "DictionaryFieldsList: [{11}]\r\nDictionaryColumnsList: [{12}]"
            , m_aspType, m_objCode
            , m_className, m_attributes, m_title
            , m_labelAttribs, m_dictionaryCode, m_fieldAlias,
            m_fieldData, m_fieldKey, m_dictionaryAddParameter,
            m_dictionary_fields_list, m_dictionary_columns_list
            );
    }
    #region Установка содержимого контрола
    /// <summary>
    /// Установить содержимое контрола
    /// </summary>
    public virtual void SetControlContent(ControlContent content) {
        m_content.Text = content.Text;
        m_content.Value = content.Value;
    }

    #endregion

    #region методы для вызова событий, связанных с контролом
    /// <summary>
    /// Возникает после инициализации контрола
    /// </summary>
    protected void OnInitialized() {
        if (Initialized != null) {
            Initialized(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Обработчик события, информирующего об изменении контрола
    /// </summary>
    public void OnChanged(object sender, object argument) {
        if (Changed != null) {
            Changed(this, new ControlHandlerArgs(argument));
        }
        // The control is marked as changed even when no Changed handler is attached.
        m_isChanged = true;
    }

    /// <summary>
    /// Обработчик события, информирующего о потере контролом фока
    /// </summary>
    public bool OnLostFocus(ControlTemplate sender, object argument) {
        return CallHandlersList(sender, argument, m_lostFocusHandlersList);
    }

    /// <summary>
    /// Обработчик события, информирующего о вызове справочника
    /// </summary>
    public bool OnCallDictionary(ControlTemplate sender, object argument) {
        return CallHandlersList(sender, argument, m_callDictionaryHandlersList);
    }

    /// <summary>
    /// Спиисок обработчиков CallDictionary
    /// </summary>
    protected List<ControlHandler> m_callDictionaryHandlersList = new List<ControlHandler>();

    /// <summary>
    /// Список обработчиков Lost Focus контрола
    /// </summary>
    protected List<ControlHandler> m_lostFocusHandlersList = new List<ControlHandler>();

    /// <summary>
    /// Вызов списка EventHandler 
    /// </summary>
    protected static bool CallHandlersList(ControlTemplate sender, object argument, List<ControlHandler> handlersList) {
        // Returns true if any handler set Proceed, and false when the list is empty. Each handler
        // gets fresh args, so it cannot see the others' answers.
        bool proceed = false;
        ControlHandlerArgs controlHandlerArgs;
        foreach (ControlHandler handler in handlersList) {
            controlHandlerArgs = new ControlHandlerArgs(argument);
            handler(sender, controlHandlerArgs);
            proceed = proceed || controlHandlerArgs.Proceed;
        }
        return proceed;
    }

    #endregion

    #region Служебные методы
    /// <summary>
    /// Проверить значение контрола
    /// </summary>
    public virtual bool Validate(bool needCall) {
        return true;
    }

    /// <summary>
    /// Установить/Снять обработчики на событие контрола
    /// </summary>
    /// <param name="state"></param>
    protected virtual void SetHandlers(bool state) {}
    #endregion

    /// <summary>
    /// Снимает обработчики
    /// </summary>
    public void Release() {
        this.SetHandlers(false);
        // The control and label are removed from whatever parent holds them. A missing control is
        // logged through ThisControl first.
        if (this.ThisControl != null && this.ThisControl.Parent != null) {
            ThisControl.Parent.Controls.Remove(ThisControl);
        }
        if (m_label != null && m_label.Parent != null) {
            m_label.Parent.Controls.Remove(m_label);
        }
    }

    #endregion
    }
}
