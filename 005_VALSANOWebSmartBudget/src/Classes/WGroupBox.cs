using System;
using System.Data;
using Infragistics.Win.Misc;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Рамка группы элементов формы документа. Заголовок рамки - заголовок элемента;
    /// элементы, у которых parentControl равен коду рамки, размещаются в ней.
    /// </summary>
    public class WGroupBox : ControlTemplate
    {
        #region Поля

        private readonly UltraGroupBox m_groupBox;

        #endregion

        #region Конструкторы

        /// <summary>
        /// Создает рамку по строке описания элемента
        /// </summary>
        public WGroupBox(DataRow dataRow) : base(dataRow)
        {
            m_groupBox = new UltraGroupBox();
            m_control = m_groupBox;
            Initialized += AfterInit;
        }

        #endregion

        #region Инициализация

        private void AfterInit(object sender, EventArgs args)
        {
            m_groupBox.Text = Title.Replace("<b>", "").Replace("</b>", "").Trim();
        }

        #endregion
    }
}
