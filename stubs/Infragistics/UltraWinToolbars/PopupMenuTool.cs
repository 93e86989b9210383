// Stand-in for Infragistics WinForms (UltraWinToolbars): a pop-up menu tool (drop-down or segmented button).
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Раскрывающееся меню; экземпляр показывает инструменты корневого меню
    /// </summary>
    public class PopupMenuTool : ToolBase
    {
        private readonly ToolsCollection m_tools;

        public PopupMenuTool(string key) : base(key)
        {
            m_tools = new ToolsCollection(this);
        }

        /// <summary>Инструменты меню</summary>
        public ToolsCollection Tools
        {
            get { return m_tools; }
        }

        /// <summary>Segmented: кнопка нажимается отдельно от стрелки меню</summary>
        public DropDownArrowStyle DropDownArrowStyle { get; set; }

        internal override ToolBase CreateInstance()
        {
            PopupMenuTool tool = new PopupMenuTool(Key);
            tool.DropDownArrowStyle = DropDownArrowStyle;
            return tool;
        }

        internal override ToolStripItem CreateItem(bool inMenu)
        {
            PopupMenuTool root = Root as PopupMenuTool ?? this;
            ToolStripDropDownItem item;
            if (inMenu)
                item = new ToolStripMenuItem();
            else if (root.DropDownArrowStyle == DropDownArrowStyle.Segmented)
            {
                ToolStripSplitButton split = new ToolStripSplitButton();
                split.ButtonClick += delegate { if (!split.IsOnOverflow) PerformClick(split); };
                item = split;
            }
            else
                item = new ToolStripDropDownButton();
            // в меню «» Mono раскрывает кнопку-меню только по стрелке и с задержкой: там она раскрывается щелчком
            if (!inMenu)
                item.Click += delegate { if (item.IsOnOverflow) item.ShowDropDown(); };
            root.Tools.FillItems(item.DropDownItems, true);
            return Attach(item);
        }
    }
}
