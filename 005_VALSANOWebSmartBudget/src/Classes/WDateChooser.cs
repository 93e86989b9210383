/*
 * Wraps an UltraDateTimeEditor as a form control that exchanges its date as the editor's display
 * text. The editor is handed to the base through m_control. After the base raises Initialized, the
 * editor gets a fixed size, the Office2007 style and a ValueChanged hook to OnChanged.
 * SqlConvertibleText offers the same date in the database format produced by CustomDateTime.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinEditors;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
    public class WDateChooser : ControlTemplate
    {
        private readonly UltraDateTimeEditor m_dateTimeControl;

        public WDateChooser(DataRow dataRow) : base(dataRow)
        {
            m_dateTimeControl = new UltraDateTimeEditor();
            Initialized += AfterInit;
            m_control = m_dateTimeControl;
        }

        private void AfterInit(object sender, EventArgs args)
        {
            m_dateTimeControl.AutoSize = false;
            // если оформлять как грид(рамка внизу), то их не видно – будут только стрелочки на кнопке.
            m_dateTimeControl.DisplayStyle = EmbeddableElementDisplayStyle.Office2007;
            SetHandlers(true);
        }

        #region Overrides of ControlTemplate

        protected override void SetHandlers(bool state)
        {
            if (state)
                m_dateTimeControl.ValueChanged += OnChanged;
            else
                m_dateTimeControl.ValueChanged -= OnChanged;
        }

        /// <summary>
        /// Unlike the check box, the base implementation is not called; only the editor's text is
        /// set from the content.
        /// </summary>
        public override void SetControlContent(ControlContent controlContent)
        {
            m_dateTimeControl.Text = controlContent.Text;
        }

        public override ControlContent GetContent()
        {
            var content = new ControlContent();
            // A cleared editor yields empty strings for both Text and Value; otherwise both hold
            // the displayed text rather than a DateTime.
            if (m_dateTimeControl.Value != null)
            {
                content.Value = m_dateTimeControl.Text;
                content.Text = m_dateTimeControl.Text;
            }
            else
            {
                content.Value = "";
                content.Text = "";
            }
            return content;
        }

        protected override object GetValue()
        {
            return null;
        }

        protected override void SetValue(object value)
        {
        }

        protected override string GetText()
        {
            return m_dateTimeControl.Text;
        }

        protected override void SetText(string text)
        {
            m_dateTimeControl.Text = text;
        }

        /// <summary>
        /// The getter converts the editor's DateTime through CustomDateTime.ConvertToDBDate, while
        /// the setter assigns the given string to the editor's display text unchanged.
        /// </summary>
        public string SqlConvertibleText
        {
            get
            {
                return CustomDateTime.ConvertToDBDate(m_dateTimeControl.DateTime);
            }
            set
            {
                m_dateTimeControl.Text = value;
            }
        }

        /// <summary>
        /// Only a read-only editor is recoloured; an editable one keeps its current back colour.
        /// </summary>
        protected override void SetReadonlyColor()
        {
            if (m_dateTimeControl.ReadOnly)
                m_dateTimeControl.BackColor = ReadonlyColor;
        }

        #endregion
    }
}
