/*
 * Creates the form control described by one schema row. A non-empty ASPTYPE, trimmed and
 * lower-cased, picks the control type, and all the gc_ types become grid columns. Only when
 * ASPTYPE is empty does CLASS_NAME pick a grid or a tree. An unknown type returns null after a
 * warning that includes obj_code when the row has that column. Any exception during creation is
 * logged, shown in a modal message box and also returns null, so callers must allow null.
 */
namespace VALSANO.Web.SmartBudget.Classes
{
    using VALSANO.Web.SmartBudget.Interfaces;
    using VALSANO.Web.SmartBudget.KSBase;
    using System;
    using System.Data;
    using System.Windows.Forms;

    /// <summary>
    /// Holds only the static factory method.
    /// </summary>
    public sealed class ControlBuilder
    {
        public static IControl CreateControl(DataRow dataRow)
        {
            IControl control = null;
            string objCode;
            try
            {
                string source = dataRow["ASPTYPE"].ToString().Trim().ToLower();
                // A non-empty ASPTYPE never falls back to CLASS_NAME, even when it names no known
                // type.
                if (!source.Equals(string.Empty))
                {
                    switch (source)
                    {
                        case "gc_textbox":
                        case "gc_datetime":
                        case "gc_checkbox":
                        case "gc_moneybox":
                        case "gc_combobox":
                            // The five gc_ kinds share one class, and the schema row is passed on
                            // for the column to read its own settings.
                            control = new WGridColumn(dataRow);
                            break;
                        case "webtextbox":
                        case "webtextedit":
                        case "textbox":
                            control = new WWebTextBox(dataRow);
                            break;
                        case "webdatechooser":
                            control = new WDateChooser(dataRow);
                            break;
                        case "checkbox":
                            control = new WCheckBox(dataRow);
                            break;
                        case "label":
                            control = new WLabel(dataRow);
                            break;
                        case "dropdownlist":
                            control = new WComboBox(dataRow);
                            break;
                        case "webnumericedit":
                            control = new WNumericEdit(dataRow);
                            break;
                        case "groupbox":
                            control = new WGroupBox(dataRow);
                            break;
                        case "tabcontrol":
                            control = new WTab(dataRow);
                            break;
                        case "webfilechooser":
                            control = new WebFileChooser(dataRow);
                            break;
                    }
                }
                else
                {
                    string className = dataRow["CLASS_NAME"].ToString().Trim().ToLower();
                    switch (className)
                    {
                        case "grid_class":
                            control = new WGrid(dataRow);
                            break;
                        case "treeview_class":
                            control = new WTree(dataRow);
                            break;
                    }
                }
                if (control == null)
                {
                    if (dataRow.Table.Columns.Contains("obj_code"))
                    {
                        objCode = dataRow["obj_code"].ToString();
                        ClientLogger.Warn(string.Format("ЭУ не создан. code={0} asptype = {1}", objCode, source));
                    }
                    else
                    {
                        ClientLogger.Warn(string.Format("ЭУ не создан. asptype = {0}", source));
                    }
                }
            }
            catch (Exception exception)
            {
                ClientLogger.Error("Ошибка при создании контрола", exception);
                // The dialog blocks until it is dismissed, and the caller still gets null.
                MessageBox.Show("Ошибка создания ЭУ формы", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return null;
            }
            return control;
        }
    }
}
