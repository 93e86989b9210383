using System.Data;
using Infragistics.Win.Misc;
using VALSANO.Web.SmartBudget.Classes;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win;
using Infragistics.Win.UltraWinStatusBar;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    /// <summary>
    /// Класс элемента управления WLabel.
    /// </summary>
    public class WLabel : ControlTemplate
    {
        #region Constructors

        /// <summary>
        /// Создает экземпляр класса WLabel
        /// </summary>
        /// <param name="dataRow">Строка исходных данных</param>
        public WLabel(DataRow dataRow) : base(dataRow)
        {
            m_label = new UltraLabel();
            // The label doubles as the generic control, so members of the base class act on this
            // same UltraLabel.
            m_control = m_label;
            // Если AutoSize==true, то при запуске приложения 
            // меняются Location и Size элементов управления
            ThisControl.AutoSize = false;
        }

        #endregion
        #region Overrides

        /// <summary>
        /// Заполняет поле управляющего элемента данными.
        /// </summary>
        /// <param name="controlContent">Объект класса ControlContent, содержащий заполняемые данные.</param>
        public override void SetControlContent(ControlContent controlContent)
        {
            // A null content clears both the shown text and the stored value, so the label never
            // keeps stale data from an earlier document.
            if (controlContent == null)
            {
                m_label.Text = null;
                m_content.Value = null;
                return;
            }
            m_label.Text = controlContent.Text;
            m_content.Value = controlContent.Value;
        }

        /// <summary>
        /// Возвращает контент, хранимый в элементе управления.
        /// </summary>
        /// <returns>Возвращает объект ControlContent с данными из элемента управления.</returns>
        public override ControlContent GetContent()
        {
            // A new ControlContent is built on each call from the current text and value, so later
            // changes to the label do not alter one already returned.
            return new ControlContent(m_label.Text, m_content.Value);
        }

        protected override string GetText()
        {
            return m_label.Text;
        }

        protected override void SetText(string text)
        {
            m_label.Text = text;
        }

        #endregion
        #region Fields

        private readonly UltraLabel m_label;

        #endregion
    }
}
