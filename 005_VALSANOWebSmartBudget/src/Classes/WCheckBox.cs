/*
 * Wraps an UltraCheckEditor as a form control whose text and value are the strings '1' for checked
 * and '0' for unchecked. The editor is handed to the base through m_control. Its CheckedChanged
 * event is hooked to OnChanged only once the base raises Initialized.
 */
using System;
using System.Data;
using Infragistics.Win.UltraWinEditors;

namespace VALSANO.Web.SmartBudget.Classes
{
    public class WCheckBox : ControlTemplate
    {
        private readonly UltraCheckEditor m_check;

        public WCheckBox(DataRow dataRow) : base(dataRow)
        {
            m_check = new UltraCheckEditor();
            Initialized += AfterInit;
            m_control = m_check;
        }

        private void AfterInit(object sender, EventArgs args)
        {
            SetHandlers(true);
        }

        #region Overrides of ControlTemplate

        protected override void SetHandlers(bool state)
        {
            if (state)
                m_check.CheckedChanged += OnChanged;
            else
                m_check.CheckedChanged -= OnChanged;
        }

        /// <summary>
        /// The base implementation runs first, then the check state is taken from content.Text.
        /// Only the exact string '1' checks the box, so null, '0', 'true' or ' 1' all leave it
        /// unchecked.
        /// </summary>
        public override void SetControlContent(ControlContent content)
        {
            //Приоретет за содержимым (используем свойство текст для заполнения)
            base.SetControlContent(content);
            m_check.Checked = (content.Text == "1"); 
        }

        public override ControlContent GetContent()
        {
            return new ControlContent
                              {
                                  Text = m_check.Checked ? "1" : "0",
                                  Value = m_check.Checked ? "1" : "0"
                              };
        }

        protected override object GetValue()
        {
            return Text;
        }

        protected override void SetValue(object value)
        {
            SetText(value != null ? value.ToString() : null);
        }

        protected override string GetText()
        {
            return m_check.Checked ? "1" : "0";
        }

        protected override void SetText(string text)
        {
            m_check.Checked = (text == "1");
        }
        #endregion
    }    
}
