/*
 * Wraps one tab of an Infragistics UltraTabControl that is built from a form-description data row.
 * When Initialized fires, AfterInit reads the left, top, width and height attributes into fields.
 * If a TabButtonStyle attribute carries a top, AfterInit also rewrites the top and height
 * attributes. Assign must run next: it adds a hidden tab keyed by ObjCode to the shared tab
 * control and makes that tab's page this object's control. InitParentTabControl then places and
 * sizes the shared control, resolving percentages against the given bounds, and Draw shows the tab
 * and sets its caption.
 */
using System;
using System.Windows.Forms;
using System.Data;
using Infragistics.Win.UltraWinTabControl;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    public class WTab : ControlTemplate
    {
        /// <summary>
        /// Tab control shared by sibling tabs. It is set by Assign, and both InitParentTabControl
        /// and Draw dereference fields set there, so Assign must come first.
        /// </summary>
        private UltraTabControl m_allTabsParent;
        /// <summary>
        /// Filled in AfterInit from the attributes before any style-based rewrite. A missing or
        /// unparseable value leaves zero. InitParentTabControl later overwrites width and height
        /// with pixel values.
        /// </summary>
        private int m_tabLeft;
        private int m_tabTop;
        private int m_tabWidth;
        private int m_tabHeight;
        /// <summary>
        /// The single tab this object adds; its TabPage becomes m_control.
        /// </summary>
        private UltraTab m_thisTab;

        // Properties
        public UltraTabControl Parent
        {
            get { return m_allTabsParent; }
        }

        public int Left
        {
            get { return m_tabLeft; }
        }

        public int Top
        {
            get { return m_tabTop; }
        }

        public int Width
        {
            get { return m_tabWidth; }
        }

        public int Height
        {
            get { return m_tabHeight; }
        }

        public WTab(System.Data.DataRow dataRow)
            : base(dataRow)
        {
            // Attribute parsing is deferred to AfterInit, which runs when Initialized fires, not
            // in the constructor.
            Initialized += new EventHandler(AfterInit);
        }

        protected void AfterInit(object obj, EventArgs args)
        {
            // A missing key leaves the field at zero. A present but non-numeric value logs an
            // error, and TryParse also sets the field to zero.
            if (AttributesDictionary.ContainsKey("left") && !Int32.TryParse(AttributesDictionary["left"], out m_tabLeft))
                ClientLogger.Error("Ошибочное значение left для TabControl");

            if (AttributesDictionary.ContainsKey("top") && !Int32.TryParse(AttributesDictionary["top"], out m_tabTop))
                ClientLogger.Error("Ошибочное значение top для TabControl");

            if (AttributesDictionary.ContainsKey("width") && AttributesDictionary["width"] != null)
            {
                // Only width tolerates a trailing percent sign: "100%" stores 100, the number
                // rather than pixels. Top, left and height must be plain integers here.
                if (!Int32.TryParse(AttributesDictionary["width"].TrimEnd('%'), out m_tabWidth))
                    ClientLogger.Error("Ошибочное значение width для TabControl");
            }

            if (AttributesDictionary.ContainsKey("height") && !Int32.TryParse(AttributesDictionary["height"], out m_tabHeight))
                ClientLogger.Error("Ошибочное значение height для TabControl");

            // Переопределим высоту и координу Y для закладки, так чтобы закладки выводились прямо на самой родительской закладке.

            if (AttributesDictionary.ContainsKey("TabButtonStyle"))
            {
                System.Collections.Specialized.StringDictionary styleDictionary = ParseStyle(AttributesDictionary["TabButtonStyle"]);
                // The rewrite happens only when both the style and the attributes give a top.
                if (styleDictionary.ContainsKey("top") && AttributesDictionary.ContainsKey("top"))
                {
                    int topInStyle;
                    int top;
                    int newHeight;
                    if (Int32.TryParse(styleDictionary["top"], out topInStyle) &&
                        Int32.TryParse(AttributesDictionary["top"], out top) &&
                        AttributesDictionary.ContainsKey("height") &&
                        Int32.TryParse(AttributesDictionary["height"], out newHeight))
                    {

                        // The height grows by however far the tab moves up, so the bottom edge
                        // stays put: with height 300, top 50 and style top 27, the new height is
                        // 323, and both 50+300 and 27+323 end at 350.
                        AttributesDictionary["height"] = (newHeight + top - topInStyle).ToString();
                    }
                    // Top is replaced even when the numbers above fail to parse, in which case
                    // height stays unchanged. The fields parsed earlier keep the old values either
                    // way.
                    AttributesDictionary["top"] = styleDictionary["top"];
                }
            }
        }

        /// <summary>
        /// Добавляет нужную образующую (кнопку) в родительскую коллекцию, пока невидимую.
        /// Присваивает ссылку на родительскую коллекцию
        /// </summary>
        /// <param name="parent"></param>
        public void Assign(UltraTabControl parent)
        {
            m_allTabsParent = parent;

            // Пока одна, самая верхняя закладка
            m_thisTab = m_allTabsParent.Tabs.Add(this.ObjCode);

            // Делаем невидимой, пока хозяин не надумает показать
            m_thisTab.Visible = false;
            // The page scrolls when its content exceeds its size.
            m_thisTab.TabPage.AutoScroll = true;
            m_control = m_thisTab.TabPage;
        }


        /// <summary>
        /// Разбирает строку стиля вида style="top: 27px; left: 2px; width: 88px; height: 134px; z-index: 1
        /// </summary>
        /// <param name="style"></param>
        /// <returns></returns>
        private static System.Collections.Specialized.StringDictionary ParseStyle(string style)
        {
            System.Collections.Specialized.StringDictionary result = new System.Collections.Specialized.StringDictionary();
            if (Misc.IsStringEmpty(style))
            {
                // просто вернем пустой список
                return result;
            }

            // For example, "top: 27px; left: 2px" yields top → 27 and left → 2. Segments without
            // exactly one colon, such as an empty trailing one, are skipped.
            string[] parses = style.Split(";".ToCharArray());
            foreach (string parse in parses)
            {
                string[] parts = parse.Split(":".ToCharArray());
                if (parts.Length == 2)
                {
                    // Keys are trimmed and lowercased, and values lose all spaces, double quotes
                    // and "px". A repeated key makes StringDictionary.Add throw.
                    result.Add(parts[0].Trim(' ').ToLower(), parts[1].Replace(" ", "").Replace(@"""", "").Replace("px", ""));
                }
            }
            return result;
        }

        /// <summary>
        /// Размещает родительский набор вкладок в пределах bounds
        /// </summary>
        /// <param name="bounds"></param>
        public void InitParentTabControl(System.Drawing.Rectangle bounds)
        {
            // Child позиции
            int topInner = Convert.ToInt32(AttributesDictionary["top"]);
            // Left and top come from the attributes as possibly rewritten by AfterInit.
            // Convert.ToInt32 throws on a non-numeric value.
            int leftInner = Convert.ToInt32(AttributesDictionary["left"]);

            // Parent позиции
            int width;
            string sWidth = AttributesDictionary["Width"];
            if (sWidth.IndexOf('%') < 0)
            {
                width = Convert.ToInt32(sWidth);
            }
            else
            {
                // Percentages are resolved with integer arithmetic: "50%" of a bounds width of 800
                // gives 50*800/100 = 400.
                width = Convert.ToInt32(sWidth.Trim('%')) * bounds.Width / 100; // перерасчет процентов в абсолют
            }

            int height;
            string sHeight = AttributesDictionary["Height"];
            if (sHeight.IndexOf('%') < 0)
            {
                height = Convert.ToInt32(sHeight);
            }
            else
            {
                height = Convert.ToInt32(sHeight.Trim('%')) * bounds.Height / 100; // перерасчет процентов в абсолют
            }

            // The fields now hold pixels, replacing any percentage number that AfterInit stored.
            m_tabWidth = width;
            m_tabHeight = height;

            // Отображаем тут
            this.m_allTabsParent.Location = new System.Drawing.Point(leftInner, topInner);
            this.m_allTabsParent.Size = new System.Drawing.Size(width, height);
            // Docking is switched off so the explicit location and size apply.
            this.m_allTabsParent.Dock = DockStyle.None;

        }

        public override void Draw(Control placeHolder, Infragistics.Win.UltraWinToolTip.UltraToolTipManager uttmFormEdit)
        {

            // Покажем ее!
            this.m_thisTab.Visible = true;

            // Without a TabButtonTitle attribute, the caption is left as it is.
            if (this.AttributesDictionary.ContainsKey("TabButtonTitle"))
            {
                this.m_thisTab.Text = AttributesDictionary["TabButtonTitle"];
            }
        }

        protected override string GetToolTipString()
        {
            // Lists thirteen descriptive properties, each labelled on its own line, as the tooltip
            // text.
            return string.Format("AspType: [{0}]\r\nObjCode: [{1}]\r\nClassName: [{2}]\r\nAttributes: [{3}]\r\nTitle: [{4}]\r\nLabelAttribs: [{5}]\r\nDictionary: [{6}]\r\nFieldAlias: [{7}]\r\nFieldData: [{8}]\r\nFieldKey: [{9}]\r\nDictionaryAddParameter: [{10}]\r\nDictionaryFieldsList: [{11}]\r\nDictionaryColumnsList: [{12}]",
                    this.AspType, this.ObjCode, this.ClassName, this.Attributes, this.Title, this.LabelAttribs, this.DictionaryCode, this.Alias, this.FieldData, this.FieldKey, this.DictionaryAddParameter, this.DictionaryFieldsList, this.DictionaryColumnList);
        }
    }
}
