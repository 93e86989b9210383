using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Порядок обхода элементов формы по Tab: сверху вниз, в одной строке - слева направо
    /// </summary>
    public class TabOrderComparer : IComparer<Control>
    {
        #region IComparer<Control>

        /// <summary>
        /// Сравнить положения двух элементов на форме
        /// </summary>
        public int Compare(Control x, Control y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            // Элементы вкладок и рамок сравниваются по положению на форме, а не в своем контейнере
            Point px = GetFormLocation(x);
            Point py = GetFormLocation(y);
            return px.Y != py.Y ? px.Y.CompareTo(py.Y) : px.X.CompareTo(py.X);
        }

        #endregion

        #region Служебные методы

        /// <summary>
        /// Положение элемента относительно формы
        /// </summary>
        private static Point GetFormLocation(Control control)
        {
            Point location = control.Location;
            for (Control parent = control.Parent; parent != null && !(parent is Form); parent = parent.Parent)
            {
                location.Offset(parent.Location);
            }
            return location;
        }

        #endregion
    }
}
