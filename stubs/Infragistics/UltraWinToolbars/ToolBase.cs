// Stand-in for Infragistics WinForms (UltraWinToolbars): the base of all tools, a root tool or its instance.
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Инструмент панели: корневой (в коллекции менеджера) или его экземпляр (на панели, в меню).
    /// Экземпляр имеет свой Tag, а общие свойства берёт у корневого инструмента с тем же ключом.
    /// </summary>
    public abstract class ToolBase
    {
        #region Fields
        private readonly string m_key;
        private SharedProps m_sharedProps;
        private InstanceProps m_instanceProps;
        /// <summary>Коллекция, в которой лежит инструмент</summary>
        internal ToolsCollectionBase m_owner;
        /// <summary>Инструмент лежит в коллекции менеджера</summary>
        internal bool m_isRoot;
        #endregion

        protected ToolBase(string key)
        {
            m_key = key;
        }

        #region Properties
        public string Key
        {
            get { return m_key; }
        }

        public object Tag { get; set; }

        /// <summary>
        /// Общие свойства: у экземпляра это свойства корневого инструмента с тем же ключом
        /// </summary>
        public SharedProps SharedProps
        {
            get
            {
                ToolBase root = Root;
                if (root != this)
                    return root.SharedProps;
                if (m_sharedProps == null)
                    m_sharedProps = new SharedProps();
                return m_sharedProps;
            }
        }

        /// <summary>
        /// Свойства экземпляра; у корневого инструмента их нет
        /// </summary>
        public InstanceProps InstanceProps
        {
            get
            {
                if (m_isRoot)
                    return null;
                if (m_instanceProps == null)
                    m_instanceProps = new InstanceProps();
                return m_instanceProps;
            }
        }

        /// <summary>Менеджер, которому принадлежит коллекция инструмента</summary>
        internal UltraToolbarsManager Manager
        {
            get { return m_owner == null ? null : m_owner.ToolbarsManager; }
        }

        /// <summary>Корневой инструмент с тем же ключом (или сам инструмент)</summary>
        internal ToolBase Root
        {
            get
            {
                if (m_isRoot || Manager == null)
                    return this;
                return Manager.Tools[m_key] ?? this;
            }
        }
        #endregion

        #region View
        /// <summary>Новый экземпляр этого инструмента</summary>
        internal abstract ToolBase CreateInstance();

        /// <summary>Элемент ToolStrip, изображающий экземпляр на панели или в меню</summary>
        internal virtual ToolStripItem CreateItem(bool inMenu)
        {
            ToolStripItem item = inMenu ? (ToolStripItem)new ToolStripMenuItem() : new ToolStripButton();
            item.Click += delegate { PerformClick(item); };
            return Attach(item);
        }

        /// <summary>Привязывает элемент к общим свойствам и к экземпляру</summary>
        internal ToolStripItem Attach(ToolStripItem item)
        {
            item.Tag = this;
            SharedProps.Attach(item);
            return item;
        }

        /// <summary>
        /// Нажатие элемента: меню («») и подменю, из которых он нажат, закрываются до того, как инструмент выполнится
        /// (инструмент может выключить этот элемент или открыть окно, и тогда Mono меню уже не закрывает)
        /// </summary>
        internal void PerformClick(ToolStripItem item)
        {
            for (ToolStripDropDown menu = item.GetCurrentParent() as ToolStripDropDown; menu != null;
                 menu = menu.OwnerItem == null ? null : menu.OwnerItem.GetCurrentParent() as ToolStripDropDown)
                menu.Close(ToolStripDropDownCloseReason.ItemClicked);
            PerformClick();
        }

        /// <summary>Нажатие экземпляра: событие ToolClick его менеджера</summary>
        internal virtual void PerformClick()
        {
            if (Manager != null)
                Manager.OnToolClick(this);
        }
        #endregion
    }
}
