// Stand-in for Infragistics WinForms (UltraWinToolbars): the properties a root tool shares with its instances.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinToolbars
{
    /// <summary>
    /// Общие свойства инструмента; изменения сразу видны на всех его элементах
    /// </summary>
    public class SharedProps
    {
        #region Fields
        private readonly List<ToolStripItem> m_items = new List<ToolStripItem>();
        private readonly AppearancesHolder m_appearancesSmall;
        private readonly AppearancesHolder m_appearancesLarge;
        private string m_caption;
        private bool m_enabled = true;
        private Shortcut m_shortcut = Shortcut.None;
        private string m_toolTipText;
        private ToolDisplayStyle m_displayStyle;
        /// <summary>Состояние кнопки-переключателя</summary>
        internal bool m_checked;
        #endregion

        internal SharedProps()
        {
            m_appearancesSmall = new AppearancesHolder(delegate { Refresh(); });
            m_appearancesLarge = new AppearancesHolder(delegate { Refresh(); });
        }

        #region Properties
        public string Caption
        {
            get { return m_caption; }
            set { m_caption = value; Refresh(); }
        }

        public bool Enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; Refresh(); }
        }

        public Shortcut Shortcut
        {
            get { return m_shortcut; }
            set { m_shortcut = value; Refresh(); }
        }

        public string ToolTipText
        {
            get { return m_toolTipText; }
            set { m_toolTipText = value; Refresh(); }
        }

        public ToolDisplayStyle DisplayStyle
        {
            get { return m_displayStyle; }
            set { m_displayStyle = value; Refresh(); }
        }

        public AppearancesHolder AppearancesSmall
        {
            get { return m_appearancesSmall; }
        }

        public AppearancesHolder AppearancesLarge
        {
            get { return m_appearancesLarge; }
        }

        /// <summary>
        /// The value is only stored and nothing in this stub reads it; in Infragistics it is the
        /// caption shown for the tool in the runtime customize dialog.
        /// </summary>
        public string CustomizerCaption { get; set; }
        #endregion

        #region View
        internal void SetChecked(bool value)
        {
            m_checked = value;
            Refresh();
        }

        internal void Attach(ToolStripItem item)
        {
            m_items.Add(item);
            Apply(item);
        }

        /// <summary>Переносит свойства на все живые элементы инструмента</summary>
        internal void Refresh()
        {
            m_items.RemoveAll(item => item.IsDisposed);
            foreach (ToolStripItem item in m_items)
                Apply(item);
        }

        private void Apply(ToolStripItem item)
        {
            Image image = m_appearancesSmall.Image ?? m_appearancesLarge.Image;
            item.Text = m_caption;
            item.Enabled = m_enabled;
            item.Image = image;
            item.ToolTipText = string.IsNullOrEmpty(m_toolTipText) ? m_caption : m_toolTipText;
            item.DisplayStyle = m_displayStyle == ToolDisplayStyle.TextOnlyAlways || image == null
                ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.ImageAndText;
            ToolStripMenuItem menuItem = item as ToolStripMenuItem;
            if (menuItem != null)
            {
                menuItem.Checked = m_checked;
                menuItem.ShortcutKeyDisplayString = m_shortcut == Shortcut.None
                    ? null : new KeysConverter().ConvertToString((Keys)m_shortcut);
            }
            ToolStripButton button = item as ToolStripButton;
            if (button != null)
                button.Checked = m_checked;
        }
        #endregion
    }
}
