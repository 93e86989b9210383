/*
 * Tests the check tools of list grids, the edit controls built from schema field rows, and the
 * document tree. The last set runs through real forms against the server fixture. ControlsTests
 * builds DataTables by hand, draws controls on a Form and drives them either directly or through
 * Utils.ExecutePlugin. The lambda passed to ExecutePlugin answers the plugin's named requests such
 * as GRID, CODE, CUR_CONTROL and ARGS. ControlsTreeDocumentTests opens the estimate list, pumps
 * the message loop while waiting for forms, clicks toolbar and menu items, and checks the tree
 * after saving locally and to the server. A timer closes any unexpected modal dialog and records
 * its title, so waits and asserts fail.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Infragistics.Win.Misc;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinToolTip;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;
using Xunit;
using static SmartBudget.Tests.ToolStrips;

namespace SmartBudget.Tests
{
    /// <summary>
    /// Элементы формы и служебные операции над гридами списков
    /// </summary>
    public class ControlsTests
    {
        /// <summary>
        /// Список документов, как его показывает грид: колонка отметки и линки
        /// </summary>
        private static DataTable DocumentRows(params int[] links)
        {
            DataTable table = new DataTable("LIST");
            table.Columns.Add("CHECKED", typeof(bool));
            table.Columns.Add("LINK", typeof(int));
            table.Columns.Add("NUMBER", typeof(string));
            // Each link becomes an unchecked row numbered "N" plus the link; for example,
            // DocumentRows(10, 11) gives (false, 10, "N10") and (false, 11, "N11").
            foreach (int link in links)
                table.Rows.Add(false, link, "N" + link);
            return table;
        }

        private static bool[] Checks(DataTable table)
        {
            // Reads CHECKED from the table in row order, so the asserts see what the grid tools
            // wrote back through the binding.
            return table.Rows.Cast<DataRow>().Select(r => (bool)r["CHECKED"]).ToArray();
        }

        /// <summary>
        /// Вызов плагина, как его делает панель инструментов списка: GRID - грид списка, CODE - код объекта
        /// </summary>
        private static void RunListTool(string callString, UltraGrid grid, string code)
        {
            // The resolver returns the grid for GRID, the code for CODE and null for any other
            // name; it ignores the tool and args it is given.
            Utils.ExecutePlugin(callString, (name, tool, args) => name == "GRID" ? (object)grid : name == "CODE" ? code : null, "");
        }

        [Fact]
        public void CheckToolsMarkRowsOfTheBoundTable()
        {
            DataTable table = DocumentRows(10, 11, 12, 13, 14);
            using (Form form = new Form())
            {
                UltraGrid grid = new UltraGrid();
                form.Controls.Add(grid);
                // Binding the table makes each grid row stand for the DataRow at the same index,
                // which is what Checks reads.
                grid.DataSource = table;

                RunListTool("SmartBudget.GridSelectAll()", grid, null);
                Assert.Equal(new[] { true, true, true, true, true }, Checks(table));

                RunListTool("SmartBudget.GridUnSelectAll()", grid, null);
                // After unselecting all, only row 1 is checked, so inverting is expected to check
                // every row except index 1.
                grid.Rows[1].Cells["CHECKED"].Value = true;
                RunListTool("SmartBudget.GridSelectInverse()", grid, null);
                Assert.Equal(new[] { true, false, true, true, true }, Checks(table));

                GridUtilities.SetAllChecks(grid, false);
                grid.ActiveRow = grid.Rows[2];
                // With row 2 active, rows 0 through 2 are expected to be checked, so the range
                // includes the current row.
                RunListTool("SmartBudget.GridCheckFromStartTillCurrent()", grid, null);
                Assert.Equal(new[] { true, true, true, false, false }, Checks(table));

                GridUtilities.SetAllChecks(grid, false);
                // ActiveRow is still row 2 from above, so the expected marks run from index 2 to
                // the last row.
                RunListTool("SmartBudget.GridCheckFromCurrenttTillEnd()", grid, null);
                Assert.Equal(new[] { false, false, true, true, true }, Checks(table));

                GridUtilities.SetAllChecks(grid, false);
                grid.Rows[1].Cells["CHECKED"].Value = true;
                grid.Rows[3].Cells["CHECKED"].Value = true;
                // Rows 1 and 3 are the checked ends; the tool must also check row 2 between them
                // and leave rows 0 and 4 unchecked.
                RunListTool("SmartBudget.GridCheckBeetwenSelected()", grid, null);
                Assert.Equal(new[] { false, true, true, true, false }, Checks(table));
            }
        }

        /// <summary>
        /// Строки полей редактирования схемы (как их отдает GET_OBJECT_FIELDS @nVisible = 1, RS1)
        /// </summary>
        private static DataTable EditFields()
        {
            DataTable t = new DataTable("EDIT_FIELDS");
            foreach (string c in new[] { "visible", "OBJ_CODE", "FIELD_DATA", "FIELD_ALIAS", "FIELD_KEY", "ASPTYPE", "CLASS_NAME",
                "ATTRIBUTES", "TITLE", "DICTIONARY", "DICTIONARY_ADD_PARAMETERS", "DICTIONARY_FIELDS_LIST", "DICTIONARY_COLUMNS_LIST", "LABEL_ATTRIBUTES" })
                t.Columns.Add(c, typeof(string));
            // Fills the fourteen columns in order: "1" for visible, empty strings for FIELD_KEY
            // and the three DICTIONARY_* columns after DICTIONARY, and the nine arguments for the
            // rest.
            Action<string, string, string, string, string, string, string, string, string> add =
                (code, field, alias, asp, cls, attrs, title, dict, labelAttrs) =>
                    t.Rows.Add("1", code, field, alias, "", asp, cls, attrs, title, dict, "", "", "", labelAttrs);
            add("grp", "", "", "groupbox", "", "style=\"left:5px;top:5px;width:400px;height:120px\"", "Реквизиты", "", "");
            // ATTRIBUTES holds newline-separated settings. AllowEmpty=false is what
            // RequiredEmptyFieldIsReported expects to be reported while number is empty, and
            // parentControl=grp puts the field inside the group box.
            add("number", "number", "hdr", "webtextbox", "", "style=\"left:110px;top:20px;width:100px;height:20px\"\nAllowEmpty=false\nparentControl=grp", "Номер", "", "style=\"left:10px;top:20px;width:90px;height:20px\"");
            // The blank line between settings must not lose parentControl=grp, because the test
            // expects summa inside the box.
            add("summa", "summa", "hdr", "webnumericedit", "", "style=\"left:110px;top:50px;width:100px;height:20px\"\n\nparentControl=grp", "Сумма", "", "");
            // The dictionary pairs text with a value as text#value joined by @; the later asserts
            // show "0" displayed as Расход and "1" as Приход.
            add("kind", "kind", "hdr", "dropdownlist", "", "style=\"left:110px;top:80px;width:100px;height:20px\"\nparentControl=grp", "Вид", "Приход#1@Расход#0", "");
            // There is no parentControl, so urgent is expected directly on the form.
            add("urgent", "urgent", "hdr", "checkbox", "", "style=\"left:5px;top:140px;width:100px;height:20px\"", "Срочно", "", "");
            // This row has no ASPTYPE but has a CLASS_NAME, and it becomes the single tree in
            // DocumentTreeList; EventTable=events names the table whose rows mark nodes.
            add("nodes", "name", "tree", "", "treeview_class", "style=\"left:5px;top:170px;width:200px;height:100px\"\nEventTable=events", "Дерево", "", "");
            // A hyperlink with no field must yield no control, so controls["unknown"] is null.
            add("unknown", "", "", "hyperlink", "", "", "", "", "");
            return t;
        }

        private static DataSet Values()
        {
            // hdr holds the one document row; tree links each row to its parent through parent_id
            // (Корень, then Ветвь under it, then Лист under Ветвь); events holds node_id 2, so
            // only Ветвь is marked.
            DataSet ds = new DataSet();
            DataTable hdr = ds.Tables.Add("hdr");
            hdr.Columns.Add("link", typeof(int)); hdr.Columns.Add("number"); hdr.Columns.Add("summa", typeof(decimal));
            hdr.Columns.Add("kind"); hdr.Columns.Add("urgent");
            // number starts empty, so the required check fails until text is entered; kind starts
            // at "1".
            hdr.Rows.Add(1, "", 0m, "1", "0");
            DataTable tree = ds.Tables.Add("tree");
            tree.Columns.Add("row_id", typeof(int)); tree.Columns.Add("parent_id", typeof(int)); tree.Columns.Add("name");
            tree.Rows.Add(1, DBNull.Value, "Корень"); tree.Rows.Add(2, 1, "Ветвь"); tree.Rows.Add(3, 2, "Лист");
            DataTable events = ds.Tables.Add("events");
            events.Columns.Add("node_id", typeof(int));
            events.Rows.Add(2);
            return ds;
        }

        [Fact]
        public void ControlsBuiltFromEditFieldsAreDrawnAndKeepTheirValues()
        {
            DataSet values = Values();
            ControlsCollection controls = new ControlsCollection(EditFields(), values);
            var changed = new System.Collections.Generic.HashSet<string>();
            // A set keeps each code once, however many times one control raises ControlChanged.
            controls.ControlChanged += (sender, args) => changed.Add(sender.ObjCode);
            using (Form form = new Form())
            {
                // ThisControl and the parent links are read only after Draw, which creates the
                // WinForms controls and places them.
                controls.Draw(form, new UltraToolTipManager(new System.ComponentModel.Container()));
                form.Show();

                // рамка содержит элементы, у которых parentControl - ее код
                UltraGroupBox box = (UltraGroupBox)controls["grp"].ThisControl;
                Assert.Same(form, box.Parent);
                Assert.Equal("Реквизиты", box.Text);
                Assert.Same(box, controls["summa"].ThisControl.Parent);
                Assert.Same(form, controls["urgent"].ThisControl.Parent);
                Assert.Null(controls["unknown"]);
                // члены IEnumerator самой коллекции проходят ее элементы по одному разу
                System.Collections.IEnumerator items = controls;
                var codes = new System.Collections.Generic.List<string>();
                while (items.MoveNext()) codes.Add(((IControl)items.Current).ObjCode);
                Assert.Equal(controls.Cast<IControl>().Select(c => c.ObjCode), codes);

                // Each of the four assignments must raise ControlChanged, as the sorted set
                // compared below expects.
                controls["number"].Text = "15";
                controls["summa"].Value = 1234.5m;
                controls["kind"].Value = "0";
                controls["urgent"].Text = "1";
                Assert.Equal(new[] { "kind", "number", "summa", "urgent" }, changed.OrderBy(c => c));

                Assert.Equal("15", controls.GetControlValueByObjCode("number"));
                Assert.Equal(1234.5m, controls["summa"].Value);
                // Text follows the current culture, so 1234.5m is compared with its CurrentCulture
                // string, for example "1234,5" where the decimal mark is a comma.
                Assert.Equal(1234.5m.ToString(CultureInfo.CurrentCulture), controls["summa"].Text);
                // For a list field the code gives the shown text, Расход for value "0", while the
                // same code with _h gives the value itself.
                Assert.Equal("Расход", controls.GetControlValueByObjCode("kind"));
                Assert.Equal("0", controls.GetControlValueByObjCode("kind_h"));
                Assert.Equal("1", controls["urgent"].Value);

                // содержимое, которое документ читает из элементов
                ControlContent summa = ((ControlTemplate)controls["summa"]).GetContent();
                Assert.Equal(1234.5m, summa.Value);
                // поле списка без ключа хранит значение выбранной строки
                Assert.Equal("0", ((ControlTemplate)controls["kind"]).GetContent().Text);
                ((ControlTemplate)controls["kind"]).SetContent(new ControlContent("1", "1"));
                Assert.Equal("Приход", controls["kind"].Text);
            }
        }

        [Fact]
        public void RequiredEmptyFieldIsReported()
        {
            ControlsCollection controls = new ControlsCollection(EditFields(), Values());
            using (Form form = new Form())
            {
                controls.Draw(form, null);
                string message;
                // number is empty in Values and has AllowEmpty=false, so the check fails and the
                // message lists it as "1. Номер".
                Assert.False(controls.CheckRequiredValues(out message));
                Assert.Contains("1. Номер", message);
                // Any text in number is enough for the check to pass.
                controls["number"].Text = "7";
                Assert.True(controls.CheckRequiredValues(out message));
            }
        }

        [Fact]
        public void TreeNodesFollowTheParentLinksAndEventsPaintThem()
        {
            DataSet values = Values();
            ControlsCollection controls = new ControlsCollection(EditFields(), values);
            WTree tree = (WTree)controls.DocumentTreeList.Single();
            // The tree works on the very DataTable named by its FIELD_ALIAS, so edits to nodes
            // reach the DataSet.
            Assert.Same(values.Tables["tree"], tree.DataSource);
            tree.FieldSort = "row_id";
            tree.FieldLinkSelf = "parent_id";
            tree.EventsFieldSort = "node_id";
            // Sort, parent-link and event fields are set by hand before DataBind; Events is found
            // by the EventTable name read from ATTRIBUTES.
            tree.Events = values.Tables[tree.EventTable];
            using (Form form = new Form())
            {
                controls.Draw(form, null);
                // DataBind runs after Draw, and the nodes are read from the TreeView that Draw
                // created.
                tree.DataBind();
                TreeView view = (TreeView)tree.ThisControl;
                TreeNode root = view.Nodes.Cast<TreeNode>().Single();
                Assert.Equal("Корень", root.Text);
                TreeNode branch = root.Nodes.Cast<TreeNode>().Single();
                Assert.Equal("Лист", branch.Nodes.Cast<TreeNode>().Single().Text);
                // Ветвь has a row in events (node_id 2) and the root has none, so their colours
                // must differ.
                Assert.NotEqual(root.ForeColor, branch.ForeColor);
            }
        }

        [Fact]
        public void CutPasteMovesTheNodeRowAndCopyPasteAddsRowsUnderTheNewParent()
        {
            DataSet values = Values();
            ControlsCollection controls = new ControlsCollection(EditFields(), values);
            WTree tree = (WTree)controls.DocumentTreeList.Single();
            tree.FieldSort = "row_id";
            tree.FieldLinkSelf = "parent_id";
            DataTable rows = values.Tables["tree"];
            using (Form form = new Form())
            {
                controls.Draw(form, null);
                form.Show();
                tree.DataBind();
                TreeView view = (TreeView)tree.ThisControl;
                TreeNode root = view.Nodes[0];
                // Selects the node and runs EditControl with the action; the resolver returns the
                // TreeView for CUR_CONTROL and hands the plugin's own args back for ARGS.
                Action<TreeNode, string> run = (node, action) =>
                {
                    view.SelectedNode = node;
                    Utils.ExecutePlugin("SmartBudget.EditControl(" + action + ")", (name, tool, args) => name == "CUR_CONTROL" ? (object)view : name == "ARGS" ? args : null, "");
                };
                // строка каждого узла ссылается на строку родительского узла
                Func<string> shape = () => string.Join("; ", rows.Select().Select(r => r["name"] + " < " +
                    string.Join("", rows.Select().Where(p => Equals(p["row_id"], r["parent_id"])).Select(p => p["name"]))).OrderBy(t => t));

                // The shape lambda lists each row as name < parent name, sorted, with nothing
                // after < for the root. Cutting Лист and pasting it on Корень must repoint its
                // parent_id to row 1, giving Лист < Корень.
                run(root.Nodes[0].Nodes[0], "cut");
                run(root, "paste");
                Assert.Equal("Ветвь < Корень; Корень < ; Лист < Корень", shape());

                // копия получает свою строку, оригинал остается на месте
                run(root.Nodes[0], "copy");
                run(root.Nodes[1], "paste");
                Assert.Equal("Ветвь < Корень; Ветвь < Лист; Корень < ; Лист < Корень", shape());
            }
        }
    }

    /// <summary>
    /// Дерево в окне документа (смета из списка смет заместителя SQL Server): узлы правятся контекстным меню дерева
    /// </summary>
    [Collection("Servers")]
    public class ControlsTreeDocumentTests : IDisposable
    {
        private readonly ClientSettingsScope m_settings;
        /// <summary>
        /// Lan is read before the constructor sets it to true, and Dispose restores it.
        /// </summary>
        private readonly bool m_lan = SmartClientSettings.Lan;
        private readonly System.Collections.Generic.List<string> m_dialogs = new System.Collections.Generic.List<string>();
        /// <summary>
        /// This is a WinForms timer, so Tick runs on the test thread only while messages are
        /// pumped, as WaitFor and Click do with DoEvents.
        /// </summary>
        private readonly System.Windows.Forms.Timer m_guard = new System.Windows.Forms.Timer { Interval = 500 };

        public ControlsTreeDocumentTests(ServerFixture servers)
        {
            m_settings = new ClientSettingsScope(servers);
            SmartClientSettings.Password = "budget";
            SmartClientSettings.Lan = true;
            ObjectManager.IsOnline = true;
            // неожиданное модальное окно запоминается, закрывается и валит тест
            m_guard.Tick += delegate
            {
                // Modal FormMessage and FormEdit windows are left alone; the titles of other modal
                // forms make WaitFor fail and are checked by Assert.Empty.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !(f is FormMessage) && !(f is FormEdit)).ToArray())
                {
                    m_dialogs.Add(dialog.Text);
                    dialog.Close();
                }
            };
            m_guard.Start();
        }

        public void Dispose()
        {
            // Every form still open, including the list and edit forms, is disposed so the next
            // test starts with none.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                form.Dispose();
            m_guard.Dispose();
            SmartClientSettings.Lan = m_lan;
            m_settings.Dispose();
        }

        [Fact]
        public void TreeNodesAddedAndDeletedThroughItsMenuAreSavedWithTheDocument()
        {
            FormDocumentList list = new FormDocumentList("DOCUMENTS_SMETA", "104");
            list.Show();
            // The grid fills only after Show, so WaitFor pumps messages until it has rows and the
            // btEdit tool exists.
            WaitFor(() => list.DocList != null && list.DocList.Grid.Rows.Any() && FindTool(list, "btEdit") != null, "список смет");

            FormEdit edit = OpenEstimate(list);
            TreeView view = (TreeView)edit.Document.Controls.DocumentTreeList.Single().ThisControl;
            // The server data is expected to give one root whose first child is Оплата труда.
            TreeNode labour = view.Nodes[0].Nodes[0];
            Assert.Equal("Оплата труда", labour.Text);
            // узел с замечанием (таблица EventTable) выделен цветом
            Assert.NotEqual(labour.ForeColor, view.Nodes[0].Nodes[1].ForeColor);

            // новая статья в «Оплате труда»: подпись вводится в поле правки узла
            view.SelectedNode = labour;
            edit.ActiveControl = view;
            Click(view.ContextMenuStrip.Items, "btNodeNew");
            // btNodeNew must add a child of the selected node and select it, which the Parent
            // assert checks.
            TreeNode added = view.SelectedNode;
            Assert.Same(labour, added.Parent);
            // The label edit box is the only TextBox inside the TreeView; EndEdit(false) commits
            // its text rather than cancelling.
            view.Controls.OfType<TextBox>().Single().Text = "Прочие выплаты";
            added.EndEdit(false);
            Application.DoEvents();

            // This is the sibling whose colour was compared above; deleting it must leave only
            // Оплата труда under the root, as AssertEditedTree expects.
            view.SelectedNode = view.Nodes[0].Nodes[1];
            Click(view.ContextMenuStrip.Items, "btNodeDelete");
            // The form is saved, then closed and awaited until disposed, so OpenEstimate can tell
            // the new FormEdit from this one.
            Click(FindTool(edit, "btSave"));
            Assert.Empty(m_dialogs);
            edit.Close();
            WaitFor(() => edit.IsDisposed, "закрытие сметы");

            // This first reopen shows what the save kept locally.
            FormEdit reopened = OpenEstimate(list);
            AssertEditedTree(reopened);

            // передача на сервер (Document.SaveToServer, как TransferToServer); без локальной копии смета открывается с сервера
            SaveDocumentResult saved = reopened.Document.SaveToServer();
            // ErrorText is null on success; otherwise it becomes the assert message.
            Assert.True(saved.ErrorText == null, saved.ErrorText);
            reopened.Document.DeleteFromCache();
            reopened.Close();
            AssertEditedTree(OpenEstimate(list));
            Assert.Empty(m_dialogs);
        }

        /// <summary>
        /// The children of Оплата труда are compared sorted, so the position of the added node does
        /// not matter.
        /// </summary>
        private static void AssertEditedTree(FormEdit edit)
        {
            TreeView view = (TreeView)edit.Document.Controls.DocumentTreeList.Single().ThisControl;
            TreeNode root = view.Nodes.Cast<TreeNode>().Single();
            Assert.Equal(new[] { "Оплата труда" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "Заработная плата", "Начисления на выплаты по оплате труда", "Прочие выплаты" },
                root.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t));
        }

        #region Helpers

        /// <summary>
        /// Remembers the forms already open, activates the row with link 50 and clicks btEdit, then
        /// waits for a FormEdit not in that set. That form must have a tree with nodes and a
        /// context menu, and a btSave tool.
        /// </summary>
        private FormEdit OpenEstimate(FormDocumentList list)
        {
            FormEdit[] opened = Application.OpenForms.OfType<FormEdit>().ToArray();
            list.DocList.Grid.ActiveRow = list.DocList.Grid.Rows.First(r => Convert.ToString(r.Cells["link"].Value) == "50");
            Click(FindTool(list, "btEdit"));
            FormEdit edit = null;
            // edit is assigned inside the condition, so when the wait ends it holds the form that
            // passed every check.
            WaitFor(() => (edit = Application.OpenForms.OfType<FormEdit>().Except(opened).FirstOrDefault()) != null
                          && ((TreeView)edit.Document.Controls.DocumentTreeList.Single().ThisControl).Nodes.Count > 0
                          && ((TreeView)edit.Document.Controls.DocumentTreeList.Single().ThisControl).ContextMenuStrip != null
                          && FindTool(edit, "btSave") != null, "смета с деревом и его меню");
            return edit;
        }

        /// <summary>
        /// Polls every 20 ms for up to 60 seconds, pumping messages each round so forms load and
        /// the guard timer ticks. A recorded dialog fails the wait with its titles before the
        /// timeout is checked.
        /// </summary>
        private void WaitFor(Func<bool> condition, string what)
        {
            for (DateTime until = DateTime.Now.AddSeconds(60); !condition(); Thread.Sleep(20))
            {
                Assert.True(m_dialogs.Count == 0, what + ": " + string.Join("; ", m_dialogs));
                Assert.True(DateTime.Now < until, "Не дождались: " + what);
                Application.DoEvents();
            }
        }

        private static void Click(ToolStripItemCollection items, string key)
        {
            Click(FindTool(items, key));
        }

        private static void Click(ToolStripItem item)
        {
            // DoEvents after PerformClick lets the form handle the messages the click posted
            // before the next step.
            item.PerformClick();
            Application.DoEvents();
        }

        #endregion
    }
}
