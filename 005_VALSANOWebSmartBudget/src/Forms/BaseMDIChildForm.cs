using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Базовая форма дочерних окон главного окна (списки, документы, отчеты):
    /// становится дочерней для открытого главного окна при показе, если не открывается как диалог
    /// </summary>
    public class BaseMDIChildForm : BoundsStorableForm
    {
        /// <summary>
        /// Имя главного окна приложения
        /// </summary>
        private const string MAIN_FORM_NAME = "FormMain";

        /// <summary>
        /// Главное окно, дочерним которого форма станет при первом показе
        /// </summary>
        private Form m_mainForm;

        /// <summary>
        /// Дочернее окно главного окна
        /// </summary>
        public BaseMDIChildForm()
            : this(false)
        {
        }

        /// <summary>
        /// Дочернее окно главного окна либо (isDialogForm) самостоятельный диалог
        /// </summary>
        public BaseMDIChildForm(bool isDialogForm)
        {
            if (!isDialogForm)
                m_mainForm = Application.OpenForms[MAIN_FORM_NAME];
        }

        /// <summary>
        /// Форма входит в главное окно только при показе не диалогом: Mono не снимает обработчики MDI
        /// с формы, которая вышла из главного окна до показа (окно HTML-печати)
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (value && m_mainForm != null)
            {
                if (m_mainForm.IsMdiContainer && !Modal)
                    MdiParent = m_mainForm;
                m_mainForm = null;
            }
            base.SetVisibleCore(value);
        }
    }
}
