/*
 * Builds Infragistics toolbars and tree context menus from a toolbar description held in a
 * DataSet, and loads that DataSet from an XML file cache or from a web service.
 * PrepareToolBarManager fills an ObjectManagerParams with the cache file path and four service
 * arguments. GetFromFileCache or GetFromWebService then stores the loaded DataSet in m_toolbar,
 * and that must happen before BuildToolBar or BuildContextMenu can produce anything. Both builders
 * run the same CreateToolBar pass over table 0, which reads popup children from table 1 and sets
 * each tool's enabled state from an access mask.
 */
namespace VALSANO.Web.SmartBudget.KSCommon
{
    using System;
    using System.Data;
    using System.Windows.Forms;
    using System.Drawing;
    using Infragistics.Win.UltraWinToolbars;
    using VALSANO.Web.SmartBudget.Classes;
    using VALSANO.Web.SmartBudget.KSBase;
    using VALSANO.Web.SmartBudget.KSPrimary;
    using VALSANO.Web.SmartBudget.Interfaces;
    using System.Xml.Serialization;
    using global::KSCommon.Services;

    /// <summary>
    /// Описание: Класс предназначен для управления панелями инструментов
    /// по кэшу, по объектам, по размещению в дизайнере (панель инструментов и контекстное меню для дерева).
    /// </summary>
    public sealed class ToolBarManager : IManagableObject
    {
        /// <summary>
        /// Directory key handed to Mapper.DirPath; each object code gets its own
        /// toolbar_&lt;code&gt; subfolder beneath the returned directory.
        /// </summary>
        public const string TOOLBARS_PATH = "TOOLBARS";

        /// <summary>
        /// Loaded toolbar description: table 0 holds top-level rows and table 1 holds popup
        /// children linked by parent_button. Only the two loaders assign it, and only after a
        /// non-empty DataSet was obtained.
        /// </summary>
        private DataSet m_toolbar;
        /// <summary>
        /// Shared by both loaders: the file cache reads fileName, the service reads
        /// connectionString and operationArguments, and both write Result.
        /// </summary>
        private ObjectManagerParams m_objectManagerParams;

        public ObjectManagerParams ManagerParams
        {
            get { return this.m_objectManagerParams; }
        }

        /// <summary>
        /// Private so that instances come only through PrepareToolBarManager and GetToolBarManager.
        /// </summary>
        private ToolBarManager()
        {
        }

        private static ToolBarManager GetToolBarManager(ObjectManagerParams objectManagerParams)
        {
            // PrepareToolBarManager always passes a fresh object, so this null branch is reached
            // only through other callers of this private method.
            if (objectManagerParams == null)
            {
                ClientLogger.Debug("Не инициализированы параметры получения тулбара, возвращаем null");
                return null;
            }
            ToolBarManager manager = new ToolBarManager();
            manager.m_objectManagerParams = objectManagerParams;
            return manager;
        }

        /// <summary>
        /// For objectCode "ABC" and nLink "7" with isEditToolbar set, the cache path is
        /// toolbar_ABC\toolbar_edit_ABC#7.xml under the TOOLBARS directory, and argument 1 is "2".
        /// Without the edit flag, the path is toolbar_ABC#7.xml and argument 1 is "1".
        /// </summary>
        public static ToolBarManager PrepareToolBarManager(string objectCode, bool isEditToolbar, string nLink)
        {
            ObjectManagerParams objectManagerParams = new ObjectManagerParams();
            objectManagerParams.connectionString = SmartClientSettings.ConnectionString;
            objectManagerParams.operationArguments = new string[4];

            if (isEditToolbar)
            {
                objectManagerParams.fileName = string.Format("{0}\\toolbar_{1}\\toolbar_edit_{1}#{2}.xml", Mapper.DirPath(TOOLBARS_PATH), objectCode, nLink);
                objectManagerParams.operationArguments[1] = "2";
            }
            else
            {
                objectManagerParams.fileName = string.Format("{0}\\toolbar_{1}\\toolbar_{1}#{2}.xml", Mapper.DirPath(TOOLBARS_PATH), objectCode, nLink);
                objectManagerParams.operationArguments[1] = "1";
            }
            // Copied from client settings; this class does not read it itself.
            objectManagerParams.isDownloadForced = SmartClientSettings.ForceToolbar;
            objectManagerParams.operationArguments[0] = objectCode;
            // Passed to the service unchanged, in the same slot order that GetFromWebService uses.
            objectManagerParams.operationArguments[2] = "16"; 
            objectManagerParams.operationArguments[3] = nLink; 

            return ToolBarManager.GetToolBarManager(objectManagerParams);
        }

        public void BuildToolBar(UltraToolbarsManager utbManager, short objectAccess)
        {
            ClientLogger.Debug("Строим тулбар.");
            // Nothing is built until a loader has stored a DataSet with at least one table.
            if (this.m_toolbar == null || this.m_toolbar.Tables.Count == 0)
            {
                ClientLogger.Debug("Не строим тулбар, поскольку нет данных");
                return;
            }
            if (utbManager == null)
            {
                ClientLogger.Debug("Не рисуем тулбар, поскольку UltraToolbarsManager == null");
                return;
            }
            try
            {
                // Tools go into the first toolbar of the manager, so the manager must already
                // contain one. Any failure during the build is logged and swallowed, which can
                // leave a partly filled toolbar.
                CreateToolBar(utbManager.Toolbars[0].Tools, objectAccess);
                ClientLogger.Debug("Тулбар построен.");
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка построения тулбара", ex);
            }
        }

        /// <summary>
        /// Создать элементы панели инструментов
        /// </summary>
        /// <param name="toolsCollection">ссылка на коллекцию UltraToolbarsManager</param>
        private void CreateToolBar(ToolsCollection toolsCollection, short objectAccess)
        {
            // Set by a row titled "-" or "\-" and consumed by the next row that produces a tool
            // instance, which then starts a new group.
            bool isNewSeparator = false;
            foreach (DataRow row in this.m_toolbar.Tables[0].Rows)
            {
                string title = row["title"] as string;
                string executeSmart = row["execute_smart"] as string;
                string icon = row["icon"] as string;
                string style = row["style"] as string;
                string button = row["button"] as string;
                string code = row["code"] as string;
                // ToString turns DBNull into an empty string, so a missing mask or hotkey counts
                // as absent rather than null.
                string accessMask = row["access_mask"].ToString();
                string hotkey = row["hotkey"].ToString();

                Image toolImage = AssemblyHandler.GetToolIcon(executeSmart, icon);


                //Описание кнопок и меню в панели инструментов
                ToolBase tool = null;
                ToolBase toolBase = null;
                // Only styles "0" and "5" create tools. Any other style leaves tool and toolBase
                // null, so that row skips tagging, grouping and access checks, though its title
                // can still set the separator flag.
                switch (style)
                {
                    case "0":
                        tool = new ButtonTool(button);
                        // The root tool is registered in the manager first, and only then is an
                        // instance added to this collection under the same key.
                        toolsCollection.ToolbarsManager.Tools.Add(tool);
                        toolBase = toolsCollection.AddTool(button);
                        toolsCollection[button].Tag = executeSmart;
                        tool.SharedProps.ToolTipText = title;
                        tool.SharedProps.Caption = title;
                        tool.SharedProps.AppearancesSmall.Appearance.Image = toolImage;
                        tool.SharedProps.AppearancesLarge.Appearance.Image = toolImage;
                        tool.Tag = executeSmart;
                        SetShortcut(tool.SharedProps, hotkey);
                        break;
                    case "5":
                        // Table 1 must exist when a style "5" row appears. A quote in the button
                        // key is doubled so the Select expression stays well formed.
                        DataRow[] subButtons = this.m_toolbar.Tables[1].Select(string.Format("parent_button = '{0}'", EscapeFilterValue(button)));
                        // A style "5" row with no children is built exactly like a plain style "0"
                        // button.
                        if (subButtons.Length == 0)
                        {
                            tool = new ButtonTool(button);
                            toolsCollection.ToolbarsManager.Tools.Add(tool);
                            toolBase = toolsCollection.AddTool(button);
                            toolsCollection[button].Tag = executeSmart;
                            tool.SharedProps.ToolTipText = title;
                            tool.SharedProps.Caption = title;
                            tool.SharedProps.AppearancesSmall.Appearance.Image = toolImage;
                            tool.SharedProps.AppearancesLarge.Appearance.Image = toolImage;
                            tool.Tag = executeSmart;
                            SetShortcut(tool.SharedProps, hotkey);
                            break;
                        }
                        PopupMenuTool popupMenu = new PopupMenuTool(button);
                        tool = popupMenu;
                        toolsCollection.ToolbarsManager.Tools.Add(tool);

                        toolBase = toolsCollection.AddTool(button);
                        toolsCollection[button].Tag = executeSmart;
                        popupMenu.SharedProps.ToolTipText = title;
                        popupMenu.SharedProps.Caption = title;
                        popupMenu.SharedProps.AppearancesSmall.Appearance.Image = toolImage;
                        popupMenu.SharedProps.AppearancesLarge.Appearance.Image = toolImage;
                        // Segmented style splits the button from its arrow, which opens the child
                        // list.
                        popupMenu.DropDownArrowStyle = DropDownArrowStyle.Segmented;
                        popupMenu.Tag = executeSmart;
                        SetShortcut(popupMenu.SharedProps, hotkey);
                        // The popup's children are filled from table 1 in the same pass, before
                        // the next top-level row is read.
                        CreateSubButtons(button, this.m_toolbar, toolsCollection.ToolbarsManager, tool, objectAccess);
                        break;

                }

                if (toolBase != null)
                {
                    // Written after the executeSmart tag above, so on this instance the row's code
                    // is the final Tag value.
                    toolBase.Tag = code;
                }

                // Checked before this row's own title is examined, so a separator row marks the
                // row after it rather than itself.
                if (isNewSeparator && toolBase != null && toolBase.InstanceProps != null)
                {
                    toolBase.InstanceProps.IsFirstInGroup = true;
                    isNewSeparator = false;
                }

                if (title == "-" || title == "\\-")
                    isNewSeparator = true;

                //Установка прав
                if (!string.IsNullOrEmpty(accessMask) && tool != null)
                {
                    // TryParse leaves mask at 0 on failure, which disables the tool. For mask "6",
                    // access 2 gives 6&2=2 and the tool stays enabled, while access 1 gives 0 and
                    // it is disabled.
                    short mask;
                    short.TryParse(accessMask, out mask);
                    tool.SharedProps.Enabled = ((mask & objectAccess) > 0) ? true : false;
                }
            }
        }

        private static string EscapeFilterValue(string value)
        {
            // DataTable.Select expressions escape a quote by doubling it: "a'b" becomes "a''b". A
            // null value passes through as null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Создает кнопки раскрывающегося списка
        /// </summary>
        /// <param name="code">код вызвавшей кнопки</param>
        /// <param name="ds">набор данных со всеми кнопками</param>
        /// <param name="utbManager">менеджер</param>
        private static void CreateSubButtons(
            string code,
            DataSet ds,
            UltraToolbarsManager utbManager,
            ToolBase toolBase, short objectAccess)
        {
            // Uses the same filter as the child lookup in CreateToolBar, so both see the same rows
            // in the same order.
            string subButtonsFilter = string.Format("parent_button = '{0}'", EscapeFilterValue(code));
            DataRow[] subButtons = ds.Tables[1].Select(subButtonsFilter);

            foreach (DataRow row in subButtons)
            {
                // Each child is created with a key made of its button and parent_button values, so
                // the key is distinct for each parent in the manager's shared Tools.
                ButtonTool btn = CreateSubButton(row, objectAccess);

                //Добавляем кнопку в менеджер инструментов
                utbManager.Tools.Add(btn);

                //Добавляем кнопку в меню
                (toolBase as PopupMenuTool).Tools.Add(btn);
                (toolBase as PopupMenuTool).Tools[btn.Key].Tag = btn.Tag;
            }
        }

        /// <summary>
        /// Кнопки меню "Инструменты" (из таблицы base.vw_menu_all)
        /// </summary>
        private static ButtonTool CreateSubButton(DataRow subButton, short objectAccess)
        {
            string title = subButton["title"] as string;
            string caption = subButton["title"] as string;
            string icon = subButton["icon"].ToString().Trim();
            // For button "save" under parent "file", the key is "savefile".
            string key = subButton["button"].ToString() + subButton["parent_button"];
            string executeSmart = subButton["execute_smart"] as string;
            string accessMask = subButton["access_mask"].ToString();
            string hotkey = subButton["hotkey"].ToString();

            //Создаем кнопку
            ButtonTool btn = new ButtonTool(key);
            btn.SharedProps.ToolTipText = title;
            btn.SharedProps.Caption = caption;
            // Child entries always show text only, whatever the row's icon column holds.
            btn.SharedProps.DisplayStyle = ToolDisplayStyle.TextOnlyAlways;
            btn.Tag = executeSmart;

            //Устанавливаем права
            if (!string.IsNullOrEmpty(accessMask))
            {
                short mask;
                short.TryParse(accessMask, out mask);
                btn.SharedProps.Enabled = ((mask & objectAccess) > 0) ? true : false;
            }

            SetShortcut(btn.SharedProps, hotkey);
            return btn;
        }

        /// <summary>
        /// Создать контекстное меню
        /// </summary>
        /// <param name="wtree">связанное дерево Infragistics, для которого строят меню</param>
        public UltraToolbarsManager BuildContextMenu(WTree wtree)
        {
            // wtree is dereferenced here, before the try, so a null tree throws to the caller
            // instead of returning null.
            ClientLogger.Debug(string.Format("Строим контекстное меню для {0}.", wtree.ObjCode));
            try
            {
                UltraToolbarsManager toolbarManager = new UltraToolbarsManager();
                PopupMenuTool popupTool = new PopupMenuTool("ContextMenuTool");
                toolbarManager.Tools.Add(popupTool);

                // Access is fixed at 1, so only rows whose mask has bit 1 set, or whose mask is
                // empty, stay enabled. If nothing was loaded, CreateToolBar throws, and the catch
                // below returns null.
                CreateToolBar(popupTool.Tools, 1);

                //Привязка к Infragistics-дереву
                toolbarManager.SetContextMenuUltra(wtree.ThisControl, "ContextMenuTool");
                ClientLogger.Debug("Контекстное меню построено.");
                return toolbarManager;
            }
            catch (Exception e)
            {
                ClientLogger.Error("Ошибка построения контекстного меню", e);
            }
            return null;
        }

        private static void SetShortcut(SharedProps props, string shortcutString)
        {
            if (Misc.IsStringEmpty(shortcutString))
            {
                return;
            }
            try
            {
                Keys key = Keys.None;
                // Both '+' and '-' split the string, so "Ctrl+Del" and "Ctrl-Del" both yield
                // Control|Delete.
                string[] parts = shortcutString.Split('+', '-');
                foreach (string part in parts)
                {
                    switch (part.ToLower())
                    {
                        case "ctrl":
                            key |= Keys.Control;
                            break;

                        case "ins":
                            key |= Keys.Insert;
                            break;

                        case "del":
                            key |= Keys.Delete;
                            break;

                        default:
                            // Enum.Parse is case-sensitive here, so "F5" parses but "f5" throws.
                            // The catch below logs that and leaves the shortcut unset.
                            key |= (Keys)Enum.Parse(typeof(Keys), part);
                            break;
                    }
                }
                // The combined Keys value is reinterpreted as a Shortcut, whose values are Keys
                // combinations.
                props.Shortcut = (Shortcut)(int)key;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(string.Format("Ошибка получения Shortcut'a для {0}", shortcutString), ex);
            }
        }

        public object GetFromFileCache()
        {
            ClientLogger.Debug(string.Format("Пытаемся загрузить тулбар из кэша [{0}].", this.m_objectManagerParams.fileName));
            try
            {
                DataSet toolbar = ObjectSerializer.Deserialize(this.m_objectManagerParams.fileName, typeof(DataSet)) as DataSet;
                ClientLogger.Debug(string.Format("Тулбар загружен."));

                // A DataSet with no tables is rejected, and Result records the format error; a
                // non-DataSet file deserializes to null through the as cast.
                if (toolbar == null || toolbar.Tables.Count == 0)
                {
                    ClientLogger.Error(string.Format("Тулбар загружен, но формат некорректен, возвращаем null."));
                    m_objectManagerParams.Result = ServiceWrapper.GetResultObject(null, false, "Неверный формат панели инструментов", string.Empty);
                    return null;
                }

                this.m_toolbar = toolbar;
                return toolbar;
            }
            catch (Exception ex)
            {
                // Read and deserialization errors return null rather than propagating, unlike the
                // service path.
                ClientLogger.Error(string.Format("Ошибка при загрузке тулбара из кэша, возвращаем null[{0}].", m_objectManagerParams.fileName), ex);
                return null;
            }
        }

        public object GetFromWebService(KSSmartService service)
        {
            try
            {
                ClientLogger.Debug(string.Format("Пытаемся загрузить тулбар через сервис [{0}, {1}, {2}, {3}].",
                    this.m_objectManagerParams.operationArguments[0],
                    this.m_objectManagerParams.operationArguments[1],
                    this.m_objectManagerParams.operationArguments[2],
                    this.m_objectManagerParams.operationArguments[3]
                    ));

                ServerResult serverResult = service.GetToolbar(
                    this.m_objectManagerParams.connectionString,
                    this.m_objectManagerParams.operationArguments[0],
                    this.m_objectManagerParams.operationArguments[1],
                    this.m_objectManagerParams.operationArguments[2],
                    this.m_objectManagerParams.operationArguments[3]
                    );

                // Result is stored before the success check, so callers can inspect a failure from
                // the server.
                this.m_objectManagerParams.Result = serverResult;
                if (!serverResult.Success)
                {
                    ClientLogger.Error(string.Format("Ошибка на сервисе при получении тулбара.{0}", serverResult.LogMessage));                    
                    return null;
                }


                // A successful result that is not a ServerQueryResult makes the cast yield null,
                // and the Data access then throws into the catch below.
                byte[] data = (serverResult as ServerQueryResult).Data as byte[];
                if ((data == null) || (data.Length == 0))
                {
                    ClientLogger.Debug(string.Format("Буфер с инфой тулбара пуст, возвращаем null."));
                    return null;
                }

                // The byte buffer is unpacked into a DataSet; an empty DataSet is rejected just as
                // in the cache path.
                DataSet toolbar = Utils.UnPackData<DataSet>(data);
                
                ClientLogger.Debug(string.Format("Тулбар загружен."));
                if (toolbar == null || toolbar.Tables.Count == 0)
                {
                    ClientLogger.Debug(string.Format("Тулбар загружен, но формат некорректен, возвращаем null."));
                    return null;
                }

                this.m_toolbar = toolbar;
                return toolbar;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка при загрузке тулбара через сервис", ex);
                // Unlike GetFromFileCache, errors here are logged and rethrown to the caller.
                throw;
            }
        }
    }
}
