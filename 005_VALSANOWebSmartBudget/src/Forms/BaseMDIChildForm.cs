using System.Windows.Forms;
using VALSANO.Web.SmartBudget.Classes;

namespace VALSANO.Web.SmartBudget.Forms
{
    /// <summary>
    /// Базовая форма дочерних окон главного окна (списки, документы, отчеты):
    /// становится дочерней для открытого главного окна, если не открывается как диалог
    /// </summary>
    public class BaseMDIChildForm : BoundsStorableForm
    {
        /// <summary>
        /// Имя главного окна приложения
        /// </summary>
        private const string MAIN_FORM_NAME = "FormMain";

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
            if (isDialogForm)
                return;

            Form mainForm = Application.OpenForms[MAIN_FORM_NAME];
            if (mainForm != null && mainForm.IsMdiContainer)
                MdiParent = mainForm;
        }
    }
}
