// Stand-in for Infragistics WinForms (UltraWinTree): node settings of a tree or a node.
namespace Infragistics.Win.UltraWinTree
{
    /// <summary>
    /// Настройки узлов: картинки и разрешение вставки
    /// </summary>
    public class Override
    {
        private readonly Appearance m_nodeAppearance = new Appearance();
        private readonly Appearance m_expandedNodeAppearance = new Appearance();

        public Appearance NodeAppearance
        {
            get { return m_nodeAppearance; }
        }

        public Appearance ExpandedNodeAppearance
        {
            get { return m_expandedNodeAppearance; }
        }

        /// <summary>Разрешена вставка (и создание) узлов</summary>
        public DefaultableBoolean AllowPaste { get; set; }
    }
}
