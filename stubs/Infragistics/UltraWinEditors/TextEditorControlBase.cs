// Stand-in for Infragistics WinForms (UltraWinEditors): the base of text editors, on TextBox.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinEditors
{
    /// <summary>
    /// Текстовый редактор: поле ввода, ValueChanged при каждом изменении текста
    /// </summary>
    public class TextEditorControlBase : TextBox, ISupportInitialize
    {
        public event EventHandler ValueChanged;

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
