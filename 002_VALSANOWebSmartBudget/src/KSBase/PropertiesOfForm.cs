/*
 * Parses a comma-separated list of name=value pairs into a form's size, minimum size and maximum
 * size, then clamps the values into a consistent range. Unknown names and pairs without '=' are
 * skipped, and a value that fails to parse becomes 0. A maximum of 0 means no upper bound. Sizes
 * start at 0 by 0 and InitFromString overwrites only the names it finds, so repeated calls build
 * on earlier values.
 */
using System;
using System.Drawing;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.KSBase
{
    /// <summary>
    /// Класс для рассчета исходных размеров формы
    /// </summary>
    public class PropertiesOfForm
    {
        /// <summary>
        /// Размеры формы
        /// </summary>
        private Size m_Size;

        /// <summary>
        /// Минимальные размеры формы
        /// </summary>
        private Size m_minSize;

        /// <summary>
        /// Максимальные размеры формы
        /// </summary>
        private Size m_maxSize;



        /// <summary>
        /// Размеры
        /// </summary>
        public Size Size
        {
            get { return m_Size; }
        }

        /// <summary>
        /// Минимальные размеры формы
        /// </summary>
        public Size MinSize
        {
            get { return m_minSize; }
        }

        /// <summary>
        /// Максимальные размеры формы
        /// </summary>
        public Size MaxSize
        {
            get { return m_maxSize; }
        }

        public PropertiesOfForm()
        {
            m_Size = new Size();
            m_maxSize = new Size();
            m_minSize = new Size();
        }

        /// <summary>
        /// Инициализация размеров формы
        /// </summary>
        /// <param name="initStr">строка типа
        /// width=900,height=15, minWidth=20, minHeight=30, maxWidth=1000, maxHeight=100</param>
        public void InitFromString(string initStr)
        {
            // Null or empty input leaves all sizes unchanged and also skips the clamping below.
            if (Misc.IsStringEmpty(initStr)) return;
            string[] paramList = initStr.Split(new char[] { ',' });
            string[] pair;
            string paramName,
                   paramValue;
            int dimension;
            foreach (string paramText in paramList)
            {
                pair = paramText.Split(new char[] { '=' });

                // A pair needs an '='; "width" alone is skipped, and for "width=9=1" only 9 is
                // used.
                if (pair.Length >= 2)
                {
                    // Spaces around the name and the value are trimmed, so " minWidth = 20" works;
                    // names are also compared ignoring case.
                    paramName = pair[0].ToLower().TrimStart().TrimEnd();
                    paramValue = pair[1].ToLower().TrimStart().TrimEnd();

                    if (paramName.Equals("height", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // TryParse sets dimension to 0 on failure, so "height=abc" sets the height
                        // to 0 rather than leaving it unchanged.
                        int.TryParse(paramValue, out dimension);
                        m_Size.Height = dimension;
                    }

                    if (paramName.Equals("width", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int.TryParse(paramValue, out dimension);
                        m_Size.Width = dimension;
                    }

                    if (paramName.Equals("minheight", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int.TryParse(paramValue, out dimension);
                        m_minSize.Height = dimension;
                    }

                    if (paramName.Equals("minwidth", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int.TryParse(paramValue, out dimension);
                        m_minSize.Width = dimension;
                    }

                    if (paramName.Equals("maxheight", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int.TryParse(paramValue, out dimension);
                        m_maxSize.Height = dimension;
                    }

                    if (paramName.Equals("maxwidth", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int.TryParse(paramValue, out dimension);
                        m_maxSize.Width = dimension;
                    }
                }
            }

            // Negative minimums are raised to 0, which also keeps the clamped size at or above 0.
            if (m_minSize.Height < 0) m_minSize.Height = 0;
            if (m_minSize.Width < 0) m_minSize.Width = 0;

            // A nonzero maximum below the minimum is raised to it; for example, minHeight=30 with
            // maxHeight=10 gives maxHeight 30.
            if (m_maxSize.Height != 0 && m_maxSize.Height < m_minSize.Height) m_maxSize.Height = m_minSize.Height;
            if (m_maxSize.Width != 0 && m_maxSize.Width < m_minSize.Width) m_maxSize.Width = m_minSize.Width;

            // The size is raised to the minimum first; for "height=15, minHeight=30,
            // maxHeight=100" the height becomes 30.
            if (m_Size.Height < m_minSize.Height) m_Size.Height = m_minSize.Height;
            if (m_Size.Width < m_minSize.Width) m_Size.Width = m_minSize.Width;

            // The size is then capped by a nonzero maximum. With width=900 and maxWidth=1000 the
            // width stays 900, with maxWidth=800 it becomes 800, and with maxWidth=0 no cap
            // applies.
            if (m_maxSize.Height != 0 && m_Size.Height > m_maxSize.Height) m_Size.Height = m_maxSize.Height;
            if (m_maxSize.Width != 0 && m_Size.Width > m_maxSize.Width) m_Size.Width = m_maxSize.Width;
        }
    }
}
