using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Infragistics.Excel;
using Infragistics.Shared;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using ColumnStyle = Infragistics.Win.UltraWinGrid.ColumnStyle;
using Infragistics.Win.UltraWinGrid.ExcelExport;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Win.UltraWinToolbars;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Forms.Properties;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Forms
{
  /// <summary>
  /// This MDI child loads in three chained async stages: the schema, then the toolbar, then the
  /// document list. Any failed stage closes the form.
  /// </summary>
  public class FormDocumentList : BaseMDIChildForm
  {
    /// <summary>
    /// Признак, что при копировании из списка документов
    /// нужно привязывать предыдущий документ.
    /// </summary>
    private bool m_linkPrevDocumentCopy;

    /// <summary>
    /// Документы, которые нужно скопировать в черновики при следующем
    /// срабатывании события окончания копирования очередного
    /// документа в черновики
    /// </summary>
    private List<string> m_linksToCopy;

    /// <summary>
    /// Код получаемого списка. Вытаскивается после инициализации главного 
    /// меню приложения, будем его передавать в документ сразу. Такое ограничение, но не страшно
    /// </summary>
    private readonly string m_objectCode;

    /// <summary>
    /// linkElement.link получаемого списка. Вытаскивается после инициализации главного 
    /// меню приложения, будем его передавать в документ сразу. Такое ограничение, но не страшно
    /// </summary>
    private readonly string m_link;

    /// <summary>
    /// Признак, что нужно по ходу загрузки списка загружать его заново с сервера
    /// нужен при рефреше списка 
    /// </summary>
    private bool forceDocumentsListLoad;

    /// <summary>
    /// Признак закрытия документа, нужно для того, что бы не продолжать 
    /// рабоать в закрытой форме, если пользователь проходится по кнопкам открытых документов
    /// </summary>
    private bool m_hasClosed;

    /// <summary>
    /// Наш рассказчик о том, чем занимается приложение
    /// </summary>
    private readonly StatusBarManager m_statusManager;
    
    /// <summary>
    /// Список документов, объект задает приложению его поведение
    /// </summary>
    private DocumentList m_documentList;

    private IContainer components;
    private UltraStatusBar statusBar;
    private UltraToolbarsManager utm;
    private Panel DocumentListForm_Fill_Panel;
    private UltraToolbarsDockArea Toolbars_Dock_Area_Left;
    private UltraToolbarsDockArea Toolbars_Dock_Area_Right;
    private UltraToolbarsDockArea Toolbars_Dock_Area_Top;
    private UltraToolbarsDockArea Toolbars_Dock_Area_Bottom;
    private UltraGrid ugDocumentsList;

    /// <summary>
    /// This is null until the schema has loaded and PrepareDocumentList has succeeded.
    /// </summary>
    public DocumentList DocList
    {
      get
      {
        return m_documentList;
      }
    }

    public FormDocumentList(string objectCode, string link)
    {
      InitializeComponent();
      m_statusManager = new StatusBarManager(statusBar, null);
      GridUtilities.LocalizeUltraGridStrings();
      
      m_objectCode = objectCode;
      m_link = link;

      // Подгружаем размеры формы 
      LoadBounds(m_objectCode);
    }
    
    /// <summary>
    /// Загрузка формы списка документов
    /// </summary>
    private void FormDocumentList_Load(object sender, EventArgs e)
    {
      // первым делом проверим код списка. Если его нет, то
      // закрываем форму и выходим, без всяких дополнительных
      // извращений
      if (Misc.IsStringEmpty(m_objectCode))
      {
        MessageBox.Show("Код списка не определен.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        ClientLogger.Debug("Код списка не определен, закрываю форму списка.");
        Close();
        return;
      }

      // Переносим проверку линка и связанные вопросы сюда. Теперь форма при отсутствии линка
      // просто закрывается без доп свистоплясок
      if (Misc.IsStringEmpty(m_link))
      {
        MessageBox.Show("Указатель списка не определен.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        ClientLogger.Debug("LINK списка не определен, закрываю форму списка.");
        Close();
        return;
      }

      // The parent is looked up by form name; if no open form has that name, MdiParent is set to
      // null.
      MdiParent = Application.OpenForms["FormMain"];
      Text = string.Format("Загрузка списка документов [{0}]", m_link);
      
      GetDocumentSchemaAsync();
      UpdateDocumentsString();
    }

    /// <summary>
    /// Метод начинает асинхронную загрузку схемы списка документов
    /// </summary>
    private void GetDocumentSchemaAsync()
    {
      // запрашиваем схему
      DocumentSchema docSchema = DocumentSchema.PrepareSchema(m_objectCode);

      // создаем менеджер объекта
      var manager = ObjectManager.PrepareManager(docSchema);

      // схема кэшируется сервером, поэтому непосредственно перед ее получением
      // проверим конфигурацию на предмет форсированного обновления схемы
      if (manager == null)
        return;

        manager.ManagedObject.ManagerParams.isDownloadForced = SmartClientSettings.ForceDocumentSchema;
        manager.ObjectRecieved += getDocumentSchema_Completed;
        manager.GetManagedAsync();
        m_statusManager.ShowProgress = true;
        m_statusManager.StartProgress(Resources.ProgressDocumentListGetSchema, true, true);
    }
    
    /// <summary>
    /// Закончилась загрузка схемы документа (меню данных, настроек грида 
    /// запрос прочих вспомогательных данных), начинаем загружать тулбар.
    /// </summary>
    private void getDocumentSchema_Completed(IManagableObject managable, object data)
    {
      m_statusManager.ShowProgress = false;
      // преобразуем полученные данные в схему документа
      var docSchema = managable as DocumentSchema;

      // проверим, все ли хорошо
      if (CommonUtils.ShowErrMsg(docSchema, "Ошибка загрузки структуры документа. ") || managable == null)
      {
        Close();
        return;
      }

      // теперь зарегистрируем в системе списков наш список документов
      m_documentList = DocumentList.PrepareDocumentList(docSchema, m_link, ugDocumentsList, forceDocumentsListLoad);

      if (m_documentList == null)
      {
        MessageBox.Show("Ошибка инициализации списка документов", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
        return;
      }

      // прописываем наименование списка
      Text = m_documentList.Schema.ObjectProperties.Name;
      // Order matters: the toolbar needs m_documentList.NavigatorLink and the list load needs
      // m_documentList, so each stage starts only from the previous stage's completion handler.
      GetToolbarAsync();
    }

    /// <summary>
    /// Метод начинает асинхронную загрузку панели инструментов
    /// </summary>
    private void GetToolbarAsync()
    {
      // Грузим панель инструментов списка документов
      var manager = ToolBarManager.PrepareToolBarManager(m_objectCode, false, m_documentList.NavigatorLink);

      // создаем менеджер объекта
      var om = ObjectManager.PrepareManager(manager);
      if (om == null)
        return;

        m_statusManager.ShowProgress = true;
        om.ObjectRecieved += getToolbar_Completed;
        om.GetManagedAsync();
        m_statusManager.StartProgress(Resources.ProgressDocumentListGetToolBar, true, true);
    }

    /// <summary>
    /// Закончилась загрузка панели инструментов, теперь грузим
    /// сам список документов
    /// </summary>
    private void getToolbar_Completed(IManagableObject managable, object data)
    {
      m_statusManager.ShowProgress = false;
      // преобразовываем полученный объект в тулбар-менеджер
      var manager = managable as ToolBarManager;

      // показываем ошибку, если она была.
      if (CommonUtils.ShowErrMsg(manager, "Ошибка загрузки панели инструментов. "))
      {
        Close();
        return;
      }

      if (m_documentList != null && m_documentList.Schema != null)
      {
        manager.BuildToolBar(utm, m_documentList.Schema.ObjectAccess);
      }
      else
      {
        ClientLogger.Error(@"При построении тулбара, не инициализирована схема документа, obj_access не доступен");
        // Without a schema, the toolbar is built with access value 0 instead of the schema's
        // ObjectAccess.
        manager.BuildToolBar(utm, 0);
      }
      // после построения тулбара, спровоцируем реботу слияния тулбаров, что бы отобразить соответствующие кнопки
      if (utm.MdiMergeable && utm.MdiParentManager != null)
        utm.RefreshMerge();

      // все ок, панель инструментов прогрузилась, грузим сами документы
      GetDocumentListAsync();
    }

    /// <summary>
    /// Метод начинает асинхронную загрузку списка документов
    /// </summary>
    private void GetDocumentListAsync()
    {
      var manager = ObjectManager.PrepareManager(m_documentList);
      if (manager == null)
        return;

      m_documentList.ManagerParams.isDownloadForced = forceDocumentsListLoad;
      m_statusManager.ShowProgress = true;
      manager.ObjectRecieved += getDocumentList_Completed;
      manager.GetManagedAsync();
      m_statusManager.StartProgress(Resources.ProgressDocumentListGetDocuments, true, true);
    }

    /// <summary>
    /// Закончилась загрузка списка документов, привязываем его к grid'у
    /// </summary>
    private void getDocumentList_Completed(IManagableObject managable, object data)
    {
      m_statusManager.ShowProgress = false;
      // The forced flag applies to one load only. Later loads use the cache unless
      // LoadDocumentListFromServer sets it again.
      forceDocumentsListLoad = false;

      if (CommonUtils.ShowErrMsg(m_documentList, "Ошибка получения списка документов. "))
      {
        Close();
        return;
      }

      try
      {
        m_documentList.BindGrid();

        // форма могла быть закрыта, пока грузился список
        if (ugDocumentsList.IsDisposed)
          return;

        m_documentList.DocumentListChanged += UpdateDocumentsString;
        UpdateDocumentsString();
      }
      catch (Exception ex)
      {
        ClientLogger.Error("Ошибка при отображении списка документов.", ex);
      }
    }

    /// <summary>
    /// Возвращает значение аргумента, запрошенного плагином
    /// </summary>
    private object ArgResolver(string arg, string pressedToolKey, string[] args)
    {
      // Plugins ask for values by name. Unknown names resolve to null, and LINK and LINKS are read
      // from the grid's selection at the moment of the call.
      object result;
      switch (arg)
      {
        case "NAVIGATOR":
          result = m_link;
          break;
        case "CONN_PARAMS":
          result = SmartClientSettings.ConnectionString;
          break;
        case "LINKS":
          result = GridUtilities.GetSelectedLinks(m_documentList, ugDocumentsList);
          break;
        case "LINK":
          result = GridUtilities.GetActiveLink(m_documentList, ugDocumentsList);
          break;
        case "CODE":
          result = m_documentList.Schema.ObjectProperties.Code;
          break;
        case "OP":
          result = m_documentList.Schema.ObjectProperties;
          break;
        case "FORM":
          result = this;
          break;
        case "DOC_SCHEMA":
          result = m_documentList.Schema;
          break;
        case "GRID":
          result = ugDocumentsList;
          break;
        case "DOC_LIST":
          result = m_documentList;
          break;
        case "TOOL_CODE":
          result = pressedToolKey;
          break;
        case "ARGS":
          result = args;
          break;
        default:
          result = null;
          break;
      }
      return result;
    }

    /// <summary>
    /// Вызывает плагин по строке вызова
    /// </summary>
    private void ExecutePlugin(string pluginCallString, string pressedToolKey)
    {
      Utils.ExecutePlugin(pluginCallString, new ArgumentResolverHandler(ArgResolver), pressedToolKey);
    }

    /// <summary>
    /// Выбран пункт меню (панели инструментов). Определяем, какой и 
    /// вызываем обработчик по .net-строке клавиши.
    /// </summary>
    private void UtbmDocumentList_ToolClick(object sender,
      ToolClickEventArgs e)
    {
      var utm = sender as UltraToolbarsManager;

      // это что-то ненормальное... вызывать модуль не из кнопки тулбара..
      if (utm == null || e == null || e.Tool == null || e.Tool.Key == null || e.Tool.Key.Trim() == string.Empty)
      {
        MessageBox.Show("Ошибка вызова модуля.", "Ошибка.", MessageBoxButtons.OK, MessageBoxIcon.Error);
        ClientLogger.Error("Ошибка вызова модуля, в кнопке не прописан код.");
        return;
      }

      // достаем из кнопки строку "вызовкод"
      ToolBase tool = utm.Tools[e.Tool.Key];
            
      if (tool == null)
      {
        MessageBox.Show("Ошибка вызова модуля.", "Ошибка.", MessageBoxButtons.OK, MessageBoxIcon.Error);
        ClientLogger.Error(String.Format("Ошибка вызова модуля, не найдена кнопка. [{0}]", e.Tool.Key));
        return;
      }

      Object pluginCallString = tool.Tag;
      
      if (Misc.IsStringEmpty(pluginCallString))
      {
        ClientLogger.Debug("Не вызываем плагин, строка вызова плагина пуста.");
        MessageBox.Show("Ошибка вызова модуля.", "Ошибка.", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      // Нужно возложить некоторый костыль под плагин SmartBudget.Settings
      // Плагин внесен в каталог тулбаров в двух вариантах
      // Для  1 и 2 документов SmartBudget.Settings он вызывается
      // для 3 документа SmartBudget.Settings.Hard он не вызывается, но
      // очевидно всплывет в новом каталоге
      // Поэтому для SmartBudget.Settings добавляем в начало слово Show
      // и получаем SmartBudget.ShowDocumentSettings. Когда-то в будущем
      // нужно поменять каталог, что бы не путался народ
      var callString = pluginCallString.ToString();
      // The plain Settings catalog entry is redirected to the document-settings plugin; every
      // other call string passes through unchanged.
      if (callString == "SmartBudget.Settings")
      {
        callString = "SmartBudget.ShowDocumentSettings";
      }

      // A non-empty tool Tag overrides the tool key as the TOOL_CODE handed to the plugin.
      var key = e.Tool.Key;
      if(!Misc.IsStringEmpty(e.Tool.Tag))
        key = e.Tool.Tag.ToString();
      
      // теперь, когда вытащили строку вызова плагина, отправляем ее Utils'у на исполнение
      ExecutePlugin(callString, key);
      
      // The plugin may have changed the list, so the document count is refreshed after it runs.
      UpdateDocumentsString();
    }

    /// <summary>
    /// Вызов сервисного меню.
    /// </summary>
    private void FormDocumentList_KeyPress(object sender,
      KeyPressEventArgs e)
    {
      // Нажата контрл + D
      if (e.KeyChar == 4)
      {
        var ds = new DataSet();
        ds.Tables.Add(m_documentList.ServerDocList.Copy());
        
        var debugForm = new FormDebug(ds);
        debugForm.Show();
      }
    }
    
    /// <summary>
    /// Выполняем двойной клик на линке документа, 
    /// т.е. запускаем закэшированный плагин "редактирование документа".
    /// </summary>
    private void UgDocumentsList_DoubleClickCell(object sender,
      DoubleClickCellEventArgs e)
    {
      // The edit plugin gets an empty tool key and finds the document through the LINK argument,
      // that is, the active grid row.
      ExecutePlugin("SmartBudget.EditDocument()", "");
    }


    /// <summary>
    /// Закрытие формы документов 
    /// </summary>
    private void FormDocumentList_FormClosing(object sender,
      FormClosingEventArgs e)
    {
      SaveBounds(m_objectCode);
    }

    /// <summary>
    /// Реализует отображение данных в строках (ugDocuments.InitializeRow)
    /// </summary>
    private void ugDocumentsList_InitializeRow(object sender,
      InitializeRowEventArgs e)
    {
      // Rows with children always show an expander but start collapsed; rows without children
      // never show one.
      if (!e.Row.HasChild())
      {
        e.Row.ExpansionIndicator = ShowExpansionIndicator.Never;
      }
      else
      {
        e.Row.ExpansionIndicator = ShowExpansionIndicator.Always;
        e.Row.CollapseAll();
      }

      // если картинки не инициализированы, то выходим из функции
      if (m_documentList.ImageColumnsDictionaries == null)
      {
        return;
      }

      // теперь проходимся по картинкам, которые нас интересуют

      foreach (KeyValuePair<string, Dictionary<string, string>> kvp in m_documentList.ImageColumnsDictionaries)
      {
        // если колонка с ячейками в текущем ряду допустима для данной картинки,
        // то работаем дальше
        if (e.Row.Band.Columns.IndexOf(kvp.Key) >= 0)
        {
          try
          {
            // выбираем текущую ячейку
            var currentCell = e.Row.Cells[kvp.Key];

            // The cell's text value selects an icon. The value is then cleared, so only the image
            // is displayed and the raw code no longer sits in the cell.
            if (kvp.Value.ContainsKey(currentCell.Value.ToString()))
            {
              currentCell.Appearance.Image = AssemblyHandler.GetImage("cell_" + kvp.Value[currentCell.Value.ToString()]);
              currentCell.Appearance.ImageHAlign = HAlign.Center;
              currentCell.Appearance.ImageVAlign = VAlign.Middle;
            }

            currentCell.Value = DBNull.Value;
          }
          catch (Exception ex)
          {
            // Errors are caught per cell, so one bad image column does not stop the others or the
            // row.
            ClientLogger.Error(@"Ошибка при задании картинки", ex);
          }
        }// end Если колонка с ячейками в текущем ряду допустима для данной картинки
      }// end foreach
    }

    /// <summary>
    /// Реализует отображение структуры grid'а
    /// </summary>
    private void ugDocumentsList_InitializeLayout(object sender,
      InitializeLayoutEventArgs e)
    {
      // не показываем заголовок колонок у всех подчиненных grid'ов             
      foreach (UltraGridBand band in e.Layout.Bands)
      {
        // Only the root band shows column headers. A click in any band selects the whole row.
        band.ColHeadersVisible = band.ParentBand == null;
        band.Override.CellClickAction = CellClickAction.RowSelect;
      }
    }

    /// <summary>
    /// Начинает загрузку закэшированного списка
    /// </summary>
    public void LoadDocumentListFromCache()
    {
      // Reloading from cache is a no-op until the list has been cached.
      if (!m_documentList.IsCached)
        return;

      ClientLogger.Debug(@"Загружаем закэшированный список документов");

      forceDocumentsListLoad = false;
      GetDocumentListAsync();
      m_statusManager.StartProgress(Resources.ProgressDocumentListGetDocumentsFromCahce, true, true);
    }

    /// <summary>
    /// Начинает загрузку списка с сервера
    /// </summary>
    public void LoadDocumentListFromServer()
    {
      // GetDocumentListAsync copies this flag into ManagerParams.isDownloadForced, so it has to be
      // set before that call.
      forceDocumentsListLoad = true;
      // отрывем грид от источника данных, что бы не было IndexOutOfRange
      ugDocumentsList.DataSource = null;
      GetDocumentListAsync();
      m_statusManager.StartProgress(Resources.ProgressDocumentListGetDocumentsFromServer, true, true);
    }

    /// <summary>
    /// Выполняет процедуру удаления документов
    /// </summary>
    /// <param name="links">Массив линков документов для удаления</param>
    public void DeleteDocuments(string[] links)
    {
      // Preconditions: a null array throws ArgumentNullException and an empty one throws
      // ArgumentException, both before any prompt.
      if (links == null)
        throw new ArgumentNullException("links", "Для удаления передан не инициализированный список линков документов");

      if (links.Length == 0)
        throw new ArgumentException("Не указаны документы для удаления links.length равно 0", "links");

      // Записи дерева удаляются по одной (Document.Delete): запись с подчиненными записями не удаляется
      if (HierarchicalDictionary.IsTreeView(m_documentList.Schema))
      {
        foreach (string link in links)
          if (new Document(m_documentList.Schema, link, m_documentList).Delete())
            HierarchicalDictionary.DeleteRowByLink(m_documentList, m_documentList.Schema.CloseCode, link);
        return;
      }

      // выбираем список линков с сообщением о том, сколько записей отобрано для удаления. В данном месте
      // Используем жесткое склонение, без переводов

      string linkCountString;
      // Russian plural agreement for the confirmation text: the last digit picks the form, but 11
      // to 14 always take the genitive plural, so they are forced into the default branch. For
      // example, 21 gives "документ", 23 gives "документа", and 12 or 25 give "документов".
      var countRemainder = links.Length % 10;
      if (links.Length >= 11 && links.Length <= 14)
        countRemainder = 5;

      switch (countRemainder)
      {
        case 1:
          linkCountString = String.Format("Выбран {0} документ для удаления", links.Length);
          break;
        case 2:
        case 3:
        case 4:
          linkCountString = String.Format("Выбрано {0} документа для удаления", links.Length);
          break;
        default:
          linkCountString = String.Format("Выбрано {0} документов для удаления", links.Length);
          break;
      }
      if (MessageBox.Show(String.Format(@"{0}. Продолжить?", linkCountString), @"Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        return;

      // проверяем, есть ли среди них локальные линки и линки, которые фактически удаляются с сервера
      // Исключим возможность произведения операции из списка отрицательных линков, т.к.
      // у типов-результатов импорта линки проставляются в отрицательную часть.
      var hasLocalDocuments = CommonUtils.HasLocalDocuments(m_documentList.Schema, links);
      // Negative links belong to import results and never go to the server, so they count toward
      // server deletion only after this filter.
      var nonNegativeLinks = Utils.FilterNegativeLinks(links);
      var hasServerDocuments = (nonNegativeLinks != null) && (nonNegativeLinks.Length > 0);
      
      var action = DeleteDocumentsAction.None;
     
      // если есть и локальные и серверные документы, 
      // то спросим пользователя что именно он хочет удалить
      if (hasLocalDocuments && hasServerDocuments)
      {
        // If the dialog is closed without a choice, DeleteAction stays None and the method returns
        // below without touching any row.
        var form = new FormDeleteDocumentsDialog();
        form.ShowDialog();
        action = form.DeleteAction;
      }
      else
      {
        // Если есть только локальные документы - удаляем только их
        if (hasLocalDocuments)
          action = DeleteDocumentsAction.LocalOnly;

        // Если есть только серверные документы - удаляем их
        if (hasServerDocuments)
          action = DeleteDocumentsAction.ServerOnly;
      }
      

      // Если пользователь не выбрал действия - выходим
      if (action == DeleteDocumentsAction.None)
        return;

      // Блокируем строки удаляемых документов
      GridUtilities.BlockRowsByLinks(ugDocumentsList, m_documentList.Schema.CloseCode, links);

      // By default every link is treated as a server link. DeleteLocalDocuments narrows
      // noLocalLinks to the links that were not local, so with ServerOnly the whole array goes to
      // the server.
      var noLocalLinks = links;

      // Удаление локальных документов
      var hasChanges = false;
      if (action == DeleteDocumentsAction.LocalOnly || action == DeleteDocumentsAction.All)
      {
        m_documentList.DeleteLocalDocuments(links, out noLocalLinks, out hasChanges);
      }

      // Оставшиеся документы остались только на сервере, документы, с сервера удалять не надо
      if (noLocalLinks.Length == 0 || action == DeleteDocumentsAction.LocalOnly)
      {
        ClientLogger.Debug(@"Документы с сервера не удаляем");
        if (hasChanges)
        LoadDocumentListFromCache();
        return;
      }


      // Проверяем, как мы будем выполнять удаление документов с сервера
      // если не задан метод удаления - выводим ошибку
      if (Misc.IsStringEmpty(m_documentList.Schema.RemoveObjectMethodSQL))
      {
        ClientLogger.Error(
          String.Format(
            "Не определен метод удаления документов. Не задано значение RemoveObjectMethodSQL для {0}",
            m_documentList.Schema.ObjectProperties.Code));

        MessageBox.Show(@"Не определен метод удаления документов.",
          @"Ошибка удаления", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }
      m_statusManager.ShowProgress = true;
      
      // Запускаем фоновый процесс удаления документов
      Utils.StartToWork(DeleteDocumentsDoWork, DeleteDocumentsComplete, noLocalLinks);
      m_statusManager.StartProgress(Resources.ProgressDocumentListDelete, true, true);
    }

    /// <summary>
    /// Выполняется в фоновом процессе, вызываем удаление документов
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DeleteDocumentsDoWork(object sender,
      DoWorkEventArgs e)
    {
      try
      {
        e.Result = m_documentList.DeleteDocumentsFromServer(e.Argument as string[]);
      }
      catch (Exception ex)
      {
        ClientLogger.Error("Ошибка удаления документов с сервера", ex);
      }
    }

    /// <summary>
    /// Завершена операция удаления документов
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DeleteDocumentsComplete(object sender,
      RunWorkerCompletedEventArgs e)
    {
      m_statusManager.ShowProgress = false;

      // выводим результаты
      var serverResult = e.Result as ServerResult;

      // Only a ServerQueryResult carries a report; any other result gives an empty string, and no
      // report window is shown.
      var executeReport = (serverResult is ServerQueryResult) ? (serverResult as ServerQueryResult).Data as string : "";

      // результааты работы отображаем, если они есть
      if (!Misc.IsStringEmpty(executeReport))
      {
        ClientLogger.Debug(@"Выводим отчет о результатах удаления документов с сервера");
        var reportForm = new FormPrint(executeReport);
        reportForm.Text = @"Отчет";
        reportForm.ShowDialog();
      }

      // проверим, есть ли ошибки удаления, записанные в лог-контроллер
      // если есть, то обновляем список документов даже по ошибке (т.е. 
      // обработка success: false в данном случае невозможна)
      if (serverResult != null && !serverResult.Success
          && (!Misc.IsStringEmpty(executeReport) 
              || Misc.IsStringEmpty(serverResult.LogMessage))
          || CommonUtils.ShowErrMsg(serverResult, "Ошибка удаления. "))
      {
        LoadDocumentListFromCache();
      }
      else
      {
        // удаление прошло успешно, обновляем список с сервера, если это необходимо
        if(!m_hasClosed)
        {
          ClientLogger.Debug(@"Обновляем список документов с сервера после удаления");
          LoadDocumentListFromServer();
        }
      }            
    }

    private void FormDocumentList_FormClosed(object sender,
      FormClosedEventArgs e)
    {
      m_hasClosed = true;
    }

    /// <summary>
    /// Первоначальная проверка, можно ли привязывать данный документ 
    /// к другому документу этого же вида (для отчета по принятию расходов на гос.нужды)
    /// Необходимо проверить в серверных документах привязан ли этот документ к другому
    /// Серверные документы только те, которые записаны в кэше, так следует из программы
    /// Для простоты алгоритма проверяются только кэшированные документы
    /// </summary>
    /// <param name="link">Линк текущего документа</param>
    /// <returns></returns>
    private bool CopyLinkedAllowed(string link)
    {
      // если не тип документа - отчет по гос.нуждам, то сразу выходим с True
      if (!m_documentList.Schema.ObjectProperties.Code.Equals("DOCUMENTS_GOS_NEED", StringComparison.InvariantCultureIgnoreCase))
        return true;

      // доку хендлер
      var documentHandler = DocumentList.PrepareDocumentList(m_documentList.Schema, m_documentList.NavigatorLink, null, true);

      // Any failure to build or fetch the server list refuses the copy. Without the list, the
      // check cannot prove that no successor exists.
      if (documentHandler == null)
      {
        return false;
      }

      var om = ObjectManager.PrepareManager(documentHandler);

      if (om == null)
      {
        return false;
      }

      if (om.GetManagedObject() == null)
      {
        return false;
      }

      //ищем по серверному списку документ, ссылающийся на текущий документ
      var foundRows = documentHandler.ServerDocList.Select(String.Format("LINK_CLASS = '{0}'", link));

      // если нет, возвращаем управление "Да"
      if (foundRows.Length == 0)
        return true;

      // Выдаем сообщение и возвращаем False
      MessageBox.Show(@"Данный документ уже имеет последующий документ! Копирование не выполнено!", @"Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      return false;
    }

    /// <summary>
    /// Копирует документ
    /// </summary>
    /// <param name="link">Линк копируемого документа</param>
    /// <param name="linkPrevDocument">
    /// Признак, что в документ нужно привязать исходный документ
    /// </param>
    public void CopyDocument(string link, bool linkPrevDocument)
    {
      var document = new Document(m_documentList.Schema, link, m_documentList);
      document.Copied += CopyDocumentComplete;

      // The Document and its Copied handler exist before the check. When the check refuses, no
      // copy starts and no progress is shown.
      if (linkPrevDocument && !CopyLinkedAllowed(link))
        return;

      // When CopyAsync returns true, the method returns without starting the progress bar.
      if (document.CopyAsync(linkPrevDocument))
        return;

      m_statusManager.ShowProgress = true;
      m_statusManager.StartProgress(Resources.ProgressDocumentListCopy, true, true);
    }

    /// <summary>
    /// Завершилась операция копирования, если результат положительный
    /// то открываем документ для редактирования (если его форма не закрыта)
    /// </summary>
    /// <param name="sender">Документ, с которым была выполнена операция</param>
    /// <param name="result">Результат операции</param>
    private void CopyDocumentComplete(object sender,
      OperationResult result)
    {
      m_statusManager.ShowProgress = false;

      var document = sender as Document;

      // копирование прошло успешно, документ можно открывать на редактирование
      if (document != null && result == OperationResult.Success)
      {
        // формы документа все еще открыта, поэтому открываем его
        // на редактирование. если закрыта - то отображать ничего ненадо
        if (m_hasClosed)
          return;

        var fe = new FormEdit(document);
        fe.Show();
      }
      else
        if (result == OperationResult.Error)
          MessageBox.Show("Ошибка копирования документа с сервера", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Копирует в черновики существующий документ 
    /// </summary>
    /// <param name="links">Линки документов для копирования</param>
    /// <param name="linkPrevDocument">
    /// Признак, что при копировании нужно привязывать к черновикам документ-источник
    /// </param>
    public void CopyToDraft(string[] links, bool linkPrevDocument)
    {
      if (links == null)
      {
        throw new ArgumentNullException("links", "Не инициализированы линки документов дял копирования");
      }

      if (links.Length == 0)
      {
        ClientLogger.Debug(@"Ничего не копируем в черновики. Число переданных линков == 0");
        return;
      }

      // Для случая копирования документов с привязкой к предыдущему документу - множественного копирования в черновики не производим
      // Блокировка существующей кнопки контекстного меня осуществлять не будем, ибо на будущее она рассчитана на неск.линков 
      if (linkPrevDocument)
      {
        // With linkage, every link is checked first. One refusal aborts the whole batch before any
        // draft is created.
        foreach (var link in links)
        {
          if (!CopyLinkedAllowed(link))
            return;
        }
      }
      m_linkPrevDocumentCopy = linkPrevDocument;

      // сохраняем (в закрытом поле) список выбранных линков
      m_linksToCopy = new List<string>(links);

      // This starts the copy chain by calling the completion handler directly, with a null sender
      // and Success, so that it picks the first link. Each later document's Copied event re-enters
      // the handler, so drafts are created one at a time and never in parallel.
      CopyToDraftCompleted(null, OperationResult.Success);

      m_statusManager.ShowProgress = true;

      if (links.Length < 2)
        m_statusManager.StartProgress(Resources.ProgressDocumentListCopyOneToDraft, true, true);
      else
        m_statusManager.StartProgress(Resources.ProgressDocumentListCopyManyToDraft, true, true);
    }

    /// <summary>
    /// Завершилась операция копирования в черновики очередного документа
    /// </summary>
    /// <param name="sender">Документ с которым была произведена операция</param>
    /// <param name="result">Результат операции</param>
    private void CopyToDraftCompleted(object sender,
      OperationResult result)
    {
      if (result != OperationResult.Success)
      {
        if (result == OperationResult.Canceled)
          ClientLogger.Debug("Документ в черновики скопирован не был. Отменено пользователем");
        else
        {
          // что бы не тормозить работу пользователя, копируем в черновики
          // все документы, а ошибки только записываем в лог
          
          // если документ известен, то записываем ошибку 
          var document = sender as Document;

          if (document != null)
            ClientLogger.Error(@"Ошибка копирования документа " + document.Schema.ObjectProperties.Code);
        }
      }
      // теперь мы скопируем в драфты документы из списка, если он таки осталсь
      if (m_linksToCopy == null 
        || m_linksToCopy.Count == 0)
      {
        // An empty or missing queue ends the chain. Progress is hidden and all row checks are
        // cleared, whatever the result of the last copy was.
        m_statusManager.ShowProgress = false;
        // снимаем отметки со всех документов
        GridUtilities.SetAllChecks(ugDocumentsList, false);
        return;
      }

      var nextDocument = new Document(m_documentList.Schema, m_linksToCopy[0], m_documentList);
      // The link is removed before the async copy starts, so the re-entrant completion handler
      // always takes the next link and never repeats one.
      m_linksToCopy.RemoveAt(0);
      nextDocument.Copied += CopyToDraftCompleted;
      nextDocument.CopyToDraftAsync(m_linkPrevDocumentCopy);
      // Only the first document in the batch is copied with the link to the previous document;
      // every later draft is copied without it.
      m_linkPrevDocumentCopy = false;
    }

    /// <summary>
    /// Реализует вывод в полосе состояния панели с перечнем документов.
    /// </summary>
    private void UpdateDocumentsString()
    {
      // грид уже удален - показываем текст по умолчанию
      if (m_documentList == null || m_documentList.Grid.IsDisposed || m_documentList.Grid.Rows.Count == 0)
      {
        if(!statusBar.IsDisposed)
          statusBar.Panels[(int) StatusBarControl.Status].Text = @"Нет документов";
        return;
      }

      statusBar.Panels[(int)StatusBarControl.Status].Text = String.Format("Всего документов: {0}", m_documentList.Grid.Rows.Count);
    }
    
    /// <summary>
    /// Метод отображает справку по списку в MS Excel
    /// </summary>
    public bool PrintLinesToExcel(string[] links)
              {
      // Returns false without creating a file when there is nothing to export.
      if (links == null || links.Length == 0)
        return false;
      
      try
      {
        // создаем workbook, и выводим туда список
        var wb = new Workbook();
        var ws = wb.Worksheets.Add(@"Лист");

        var excelColumn = 0;

        // устанавливаем для ячейки со справкой стиль "стиль справки"
        // 1. жирный шрифт 2. размер шрифта - 10 пунктов
        ws.Rows[0].Cells[0].CellFormat.Font.Bold = ExcelDefaultableBoolean.True;
        // Font height is in twips (1/20 of a point), so 200 is 10 points.
        ws.Rows[0].Cells[0].CellFormat.Font.Height = 200;

        ws.Rows[0].Cells[0].Value = m_documentList.Schema.ObjectProperties.Name;

        // инициализируем колонку как null.
        UltraGridColumn column = null;
        // Columns are walked in visible order starting from band 0. Checkbox and hidden columns
        // produce no sheet column.
        if (ugDocumentsList.DisplayLayout.Bands[0].Columns.Count > 0)
        {
          // выбираем первую видимую колонку
          column = ugDocumentsList.DisplayLayout.Bands[0].Columns[0].GetRelatedVisibleColumn(VisibleRelation.First);
        }
        
        while (column != null)
        {
          // колонки-флажки и скрытые колонки не выводим
          if (column.Style == ColumnStyle.CheckBox || column.Hidden)
          {
            column = column.GetRelatedVisibleColumn(VisibleRelation.Next);
            continue;
          }

          // выводим заголовок первой видимой колонки (первой строка вывода)
          var currentRow = 3; 

          ws.Rows[currentRow].Cells[excelColumn].CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
          ws.Rows[currentRow].Cells[excelColumn].CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
          ws.Rows[currentRow].Cells[excelColumn].CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
          ws.Rows[currentRow].Cells[excelColumn].CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;

          ws.Rows[currentRow].Cells[excelColumn].CellFormat.FillPattern = FillPatternStyle.Solid;
          ws.Rows[currentRow].Cells[excelColumn].CellFormat.FillPatternForegroundColor = Color.LightGray;

          ws.Rows[currentRow].Cells[excelColumn].Value = column.Header.Caption;

          int maxColumnLength = column.Header.Caption.Length;

          currentRow++;

          foreach (UltraGridRow row in ugDocumentsList.Rows)
          {
              // Only grid rows whose CloseCode cell text is in links are exported. Unselected rows
              // are skipped without leaving a gap, because currentRow advances only on a match.
              if (Array.IndexOf(links, row.Cells[m_documentList.Schema.CloseCode].Text) > -1)
              {
                  ws.Rows[currentRow].Cells[excelColumn].Value = row.Cells[column].Text;

                  if (!Misc.IsStringEmpty(row.Cells[column].Text) && row.Cells[column].Text.Length > maxColumnLength)
                  {
                      maxColumnLength = row.Cells[column].Text.Length;
                  }

                  ws.Rows[currentRow].Cells[excelColumn].CellFormat.BottomBorderStyle = CellBorderLineStyle.Thin;
                  ws.Rows[currentRow].Cells[excelColumn].CellFormat.LeftBorderStyle = CellBorderLineStyle.Thin;
                  ws.Rows[currentRow].Cells[excelColumn].CellFormat.RightBorderStyle = CellBorderLineStyle.Thin;
                  ws.Rows[currentRow].Cells[excelColumn].CellFormat.TopBorderStyle = CellBorderLineStyle.Thin;

                  currentRow++;
              }
          }

          // увеличим длину колонки
          ws.Columns[excelColumn].Width = (maxColumnLength + 1) * 256;
          // с концом колонки - переместимся далее
          column = column.GetRelatedVisibleColumn(VisibleRelation.Next);
          excelColumn++;
        }

        // получен некоторый файло, теперь его нужно записать
        var tempDir = Environment.GetEnvironmentVariable("temp");

        var tempFile = tempDir + @"\temp.xls";

        while (File.Exists(tempFile))
        {
          // Ticks % 1000000 gives a suffix from 0 to 999999, for example "temp123456.xls". The
          // loop keeps drawing until the name is free, so an existing export is never overwritten.
          tempFile = tempDir + @"\temp" + (DateTime.Now.Ticks % 1000000) + ".xls";
        }

        // BIFF8 is the Excel 97–2003 .xls binary format, which matches the .xls extension.
        BIFF8Writer.WriteWorkbookToFile(wb, tempFile);

        // открываем только что записанный файл в MS Excel...
        ExcelWrapper.OpenFile(tempFile);
      }
      catch (Exception ex)
      {
        ClientLogger.Error(@"Ошибка при выводе {0} в Excel", ex);
        MessageBox.Show(string.Format(@"Не удалость вывести {0} в Excel", Text), @"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return false;
      }

      // все хорошо, файл открылся в Excel'е 
      return true;
    }

    /// <summary>
    /// Метод открывает первичный документ для переданного линка
    /// </summary>
    /// <param name="link">Линк документа, к которому привязан первичный документ</param>
    public void ShowPrimaryDocument(string link)
    {
      // если нет первичной схемы, выходим
      if (!m_documentList.Schema.IsPrimaryDocumentSchema)
        return;

      // находим строку с данным линком
      var rows = GridUtilities.GetRowsByLinks(ugDocumentsList, m_documentList.Schema.CloseCode, new[] { link });

      // проверяем, найдена ли строка
      if (rows == null || rows.Length == 0)
      {
        ClientLogger.Error("Не возможно отобразить первичный документ, найденных рядов == 0");
        return;
      }

      // теперь вытаскиваем значение ячейки с filename
      var primaryPath = new string[2];

      if (rows[0].Cells.IndexOf("filename") >= 0)
        primaryPath[1] = rows[0].Cells["filename"].Text;
      else 
        ClientLogger.Error("Отсутствует колонка filename в списке первичных документов");
        

      if (rows[0].Cells.IndexOf("path") >= 0)
        primaryPath[0] = rows[0].Cells["path"].Text;
      else
        ClientLogger.Error("Отсутствует колонка path в списке первичных документов");

      
      // Для отрицательного линка показываем файл сразу, без загрузки с сервера
      if (link.StartsWith("-"))
      {
        ShowPrimary(primaryPath[1]);
        return;

      }

      // проверка, указан ли адрес документов вообще
      if (Misc.IsStringEmpty(primaryPath[0]))
      {
        ClientLogger.Error("Не указан путь для первичного документа");
        MessageBox.Show(@"Ошибка просмотра первичного документа", @"Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      m_statusManager.ShowProgress = true;

      Utils.StartToWork(BwGetPrimaryDocument_DoWork, BwGetPrimaryDocument_RunWorkerCompleted, primaryPath);
      m_statusManager.StartProgress("Получение первичного документа", true, true);
    }

    /// <summary>
    /// Выполнение процедуры сохранения первичного документа на диск 
    /// </summary>
    private void BwGetPrimaryDocument_DoWork(object sender, DoWorkEventArgs e)
    {
      var primaryPath = e.Argument as string[];

      if (primaryPath != null)
        e.Result = DocumentList.LoadPrimaryDocument(primaryPath);
    }

    /// <summary>
    /// Завершение процедуры сохранения первичного документа на диск 
    /// </summary>
    private void BwGetPrimaryDocument_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      m_statusManager.ShowProgress = false;

      var serverResult = e.Result as ServerResult;

      if (CommonUtils.ShowErrMsg(serverResult, "Не удалось загрузить указанный файл с сервера. "))
        return;

      // Data is the local path of the file fetched from the server, which ShowPrimary turns into a
      // viewer page.
      ShowPrimary((serverResult as ServerQueryResult).Data as string);
    }

    /// <summary>
    /// Выполняет подготовку и отображение первичных документов
    /// </summary>
    /// <param name="primpath">Путь к пришедшему с сервера первичному документу</param>
    private void ShowPrimary(string primpath)
    {
      // подготавливаем страницу первичного документа для отображения,
      // нам нужно передать полный путь до документа на локальной машине
      string filename = Misc.IsStringEmpty(primpath) ? "" : PreparePrimaryPage(primpath);

      if (Misc.IsStringEmpty(filename))
      {
        MessageBox.Show("Ошибка просмотра первичного документа", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      ShowDocument(filename);
    }

    /// <summary>
    /// Метод подготавливает страницу первичного документа для отображения
    /// </summary>
    /// <param name="primaryPath">Путь до проиндексированного первичного документа</param>
    private string PreparePrimaryPage(string primaryPath)
    {
      FileStream fs = null;
      try
      {
        // primary.html in the startup folder is a template. %%IMAGE_PATH%% and %%SERVER_URL%% are
        // replaced before the page is written to a new file.
        string primaryPage = Application.StartupPath + "\\primary.html";
        string content;
        using (var sr = new StreamReader(primaryPage))
          content = sr.ReadToEnd();
        content = content.Replace("%%IMAGE_PATH%%", "file:///" + primaryPath);

        // [Hook]: Для отображения графических файлов используется специальный каталог (uploads), 
        // вместо каталога с первичными документами (прочие файлы). Это нужно учесть при формировании адреса
        string[] appServerURL = SmartClientSettings.AppServer.Split(new[] { '/' });
        // The last '/'-separated segment of AppServer is replaced with "uploads/". For example,
        // "a/b/svc" becomes "a/b/uploads/". If AppServer ends with '/', the last segment is empty
        // and "uploads/" is simply appended, so "a/b/" becomes "a/b/uploads/".
        appServerURL[appServerURL.Length - 1] = @"uploads/";
        content = content.Replace("%%SERVER_URL%%", String.Join("/", appServerURL));

        // выбираем уникальное имя для файлика, чтобы разные файлы не накладывались
        string filename = Utils.GetUniqueFileName(primaryPage);

        fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        byte[] bytes = Encoding.Default.GetBytes(content);
        fs.Write(bytes, 0, bytes.Length);
        fs.Close();

        return filename;
      }
      catch (Exception ex)
      {
        ClientLogger.Error("Ошибка подготовки страницы первичного документа", ex);
      }
      finally
      {
        if (fs != null)
          fs.Close();
      }

      // Every failure returns an empty string, which ShowPrimary reports as a viewing error.
      return "";
    }

    /// <summary>
    /// Показывает переданный документ средствами MS Word или IE
    /// </summary>
    /// <param name="fileName">Полный путь до файла</param>
    private static void ShowDocument(string fileName)
    {
      ClientLogger.Debug(string.Format(@"Открываем первичный документ. {0}", fileName));
      Utils.ShowDocument("Ошибка просмотра первичного документа.", fileName);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// UpdateDocumentsString indexes the status panels by position through StatusBarControl.Status,
    /// so reordering the panels added here changes which panel it writes to.
    /// </summary>
    private void InitializeComponent()
    {
      components = new Container();
      UltraStatusPanel statusPanel = new UltraStatusPanel();
      UltraStatusPanel progressPanel = new UltraStatusPanel();
      UltraStatusPanel periodPanel = new UltraStatusPanel();
      UltraToolbar documentsToolbar = new UltraToolbar("utbDocumentsList");
      Infragistics.Win.Appearance layoutAppearance = new Infragistics.Win.Appearance();
      Infragistics.Win.Appearance cardAreaAppearance = new Infragistics.Win.Appearance();
      Infragistics.Win.Appearance cellAppearance = new Infragistics.Win.Appearance();
      Infragistics.Win.Appearance headerAppearance = new Infragistics.Win.Appearance();
      Infragistics.Win.Appearance rowAppearance = new Infragistics.Win.Appearance();
      Infragistics.Win.Appearance rowSelectorAppearance = new Infragistics.Win.Appearance();
      Infragistics.Win.Appearance selectedRowAppearance = new Infragistics.Win.Appearance();
      ComponentResourceManager resources = new ComponentResourceManager(typeof(FormDocumentList));
      statusBar = new UltraStatusBar();
      utm = new UltraToolbarsManager(components);
      DocumentListForm_Fill_Panel = new Panel();
      ugDocumentsList = new UltraGrid();
      Toolbars_Dock_Area_Left = new UltraToolbarsDockArea();
      Toolbars_Dock_Area_Right = new UltraToolbarsDockArea();
      Toolbars_Dock_Area_Top = new UltraToolbarsDockArea();
      Toolbars_Dock_Area_Bottom = new UltraToolbarsDockArea();
      ((ISupportInitialize)utm).BeginInit();
      DocumentListForm_Fill_Panel.SuspendLayout();
      ((ISupportInitialize)ugDocumentsList).BeginInit();
      SuspendLayout();
      // 
      // statusBar
      // 
      statusBar.Location = new Point(0, 407);
      statusBar.Name = "statusBar";
      statusPanel.Key = "status";
      statusPanel.SizingMode = PanelSizingMode.Adjustable;
      statusPanel.WrapText = DefaultableBoolean.False;
      progressPanel.Key = "progress";
      progressPanel.ProgressBarInfo.Label = "Кэширование";
      progressPanel.ProgressBarInfo.Maximum = 500;
      progressPanel.ProgressBarInfo.Value = 50;
      progressPanel.Style = PanelStyle.Progress;
      progressPanel.Width = 300;
      periodPanel.Key = "period";
      periodPanel.SizingMode = PanelSizingMode.Adjustable;
      periodPanel.ToolTipText = "Расчетный период";
      periodPanel.WrapText = DefaultableBoolean.False;
      statusBar.Panels.AddRange(new UltraStatusPanel[] {
        statusPanel,
        progressPanel,
        periodPanel});
      statusBar.Size = new Size(852, 23);
      statusBar.TabIndex = 0;
      statusBar.Text = "statusBar";
      statusBar.ViewStyle = Infragistics.Win.UltraWinStatusBar.ViewStyle.Office2003;
      // 
      // utm
      // 
      utm.DesignerFlags = 1;
      utm.DockWithinContainer = this;
      utm.LockToolbars = true;
      utm.MenuAnimationStyle = MenuAnimationStyle.Random;
      utm.RuntimeCustomizationOptions = RuntimeCustomizationOptions.None;
      utm.ShowFullMenusDelay = 500;
      utm.ShowQuickCustomizeButton = false;
      utm.ShowShortcutsInToolTips = true;
      utm.Style = ToolbarStyle.OfficeXP;
      documentsToolbar.DockedColumn = 0;
      documentsToolbar.DockedRow = 0;
      documentsToolbar.Text = "Перечень документов";
      utm.Toolbars.AddRange(new UltraToolbar[] {
        documentsToolbar});
      utm.ToolbarSettings.AllowHiding = DefaultableBoolean.False;
      utm.ToolClick += UtbmDocumentList_ToolClick;
      // 
      // DocumentListForm_Fill_Panel
      // 
      DocumentListForm_Fill_Panel.Controls.Add(ugDocumentsList);
      DocumentListForm_Fill_Panel.Cursor = Cursors.Default;
      DocumentListForm_Fill_Panel.Dock = DockStyle.Fill;
      DocumentListForm_Fill_Panel.Location = new Point(0, 20);
      DocumentListForm_Fill_Panel.Name = "DocumentListForm_Fill_Panel";
      DocumentListForm_Fill_Panel.Size = new Size(852, 387);
      DocumentListForm_Fill_Panel.TabIndex = 1;
      // 
      // ugDocumentsList
      // 
      layoutAppearance.BackColor = Color.White;
      ugDocumentsList.DisplayLayout.Appearance = layoutAppearance;
      ugDocumentsList.DisplayLayout.Override.AllowAddNew = AllowAddNew.No;
      ugDocumentsList.DisplayLayout.Override.AllowDelete = DefaultableBoolean.False;
      ugDocumentsList.DisplayLayout.Override.AllowGroupBy = DefaultableBoolean.True;
      ugDocumentsList.DisplayLayout.Override.AllowRowFiltering = DefaultableBoolean.True;
      ugDocumentsList.DisplayLayout.Override.AllowRowSummaries = AllowRowSummaries.True;
      ugDocumentsList.DisplayLayout.Override.AllowUpdate = DefaultableBoolean.True;
      cardAreaAppearance.BackColor = Color.Transparent;
      ugDocumentsList.DisplayLayout.Override.CardAreaAppearance = cardAreaAppearance;
      cellAppearance.TextHAlignAsString = "Right";
      ugDocumentsList.DisplayLayout.Override.CellAppearance = cellAppearance;
      headerAppearance.BackColor = Color.FromArgb(168, 167, 191);
      headerAppearance.BackColor2 = Color.FromArgb(112, 111, 145);
      headerAppearance.BackGradientStyle = GradientStyle.Vertical;
      headerAppearance.FontData.BoldAsString = "True";
      headerAppearance.FontData.Name = "Arial";
      headerAppearance.FontData.SizeInPoints = 10f;
      headerAppearance.ForeColor = Color.White;
      headerAppearance.ThemedElementAlpha = Alpha.Transparent;
      ugDocumentsList.DisplayLayout.Override.HeaderAppearance = headerAppearance;
      rowAppearance.BackColor = Color.WhiteSmoke;
      ugDocumentsList.DisplayLayout.Override.RowAppearance = rowAppearance;
      rowSelectorAppearance.BackColor = Color.FromArgb(168, 167, 191);
      rowSelectorAppearance.BackColor2 = Color.FromArgb(112, 111, 145);
      rowSelectorAppearance.BackGradientStyle = GradientStyle.Vertical;
      ugDocumentsList.DisplayLayout.Override.RowSelectorAppearance = rowSelectorAppearance;
      selectedRowAppearance.BackColor = Color.FromArgb(251, 230, 148);
      selectedRowAppearance.BackColor2 = Color.FromArgb(238, 149, 21);
      selectedRowAppearance.BackGradientStyle = GradientStyle.Vertical;
      selectedRowAppearance.ForeColor = Color.Black;
      ugDocumentsList.DisplayLayout.Override.SelectedRowAppearance = selectedRowAppearance;
      ugDocumentsList.DisplayLayout.Override.SelectTypeCol = SelectType.ExtendedAutoDrag;
      ugDocumentsList.DisplayLayout.Override.SelectTypeRow = SelectType.Single;
      ugDocumentsList.DisplayLayout.ViewStyleBand = ViewStyleBand.OutlookGroupBy;
      ugDocumentsList.Dock = DockStyle.Fill;
      ugDocumentsList.Location = new Point(0, 0);
      ugDocumentsList.Name = "ugDocumentsList";
      ugDocumentsList.Size = new Size(852, 387);
      ugDocumentsList.TabIndex = 0;
      ugDocumentsList.UpdateMode = UpdateMode.OnCellChangeOrLostFocus;
      ugDocumentsList.InitializeRow += ugDocumentsList_InitializeRow;
      ugDocumentsList.InitializeLayout += ugDocumentsList_InitializeLayout;
      ugDocumentsList.DoubleClickCell += UgDocumentsList_DoubleClickCell;
      // 
      // Toolbars_Dock_Area_Left
      // 
      Toolbars_Dock_Area_Left.AccessibleRole = AccessibleRole.Grouping;
      Toolbars_Dock_Area_Left.BackColor = Color.FromArgb(229, 229, 215);
      Toolbars_Dock_Area_Left.DockedPosition = DockedPosition.Left;
      Toolbars_Dock_Area_Left.ForeColor = SystemColors.ControlText;
      Toolbars_Dock_Area_Left.Location = new Point(0, 20);
      Toolbars_Dock_Area_Left.Name = "Toolbars_Dock_Area_Left";
      Toolbars_Dock_Area_Left.Size = new Size(0, 387);
      Toolbars_Dock_Area_Left.ToolbarsManager = utm;
      // 
      // Toolbars_Dock_Area_Right
      // 
      Toolbars_Dock_Area_Right.AccessibleRole = AccessibleRole.Grouping;
      Toolbars_Dock_Area_Right.BackColor = Color.FromArgb(229, 229, 215);
      Toolbars_Dock_Area_Right.DockedPosition = DockedPosition.Right;
      Toolbars_Dock_Area_Right.ForeColor = SystemColors.ControlText;
      Toolbars_Dock_Area_Right.Location = new Point(852, 20);
      Toolbars_Dock_Area_Right.Name = "Toolbars_Dock_Area_Right";
      Toolbars_Dock_Area_Right.Size = new Size(0, 387);
      Toolbars_Dock_Area_Right.ToolbarsManager = utm;
      // 
      // Toolbars_Dock_Area_Top
      // 
      Toolbars_Dock_Area_Top.AccessibleRole = AccessibleRole.Grouping;
      Toolbars_Dock_Area_Top.BackColor = Color.FromArgb(229, 229, 215);
      Toolbars_Dock_Area_Top.DockedPosition = DockedPosition.Top;
      Toolbars_Dock_Area_Top.ForeColor = SystemColors.ControlText;
      Toolbars_Dock_Area_Top.Location = new Point(0, 0);
      Toolbars_Dock_Area_Top.Name = "Toolbars_Dock_Area_Top";
      Toolbars_Dock_Area_Top.Size = new Size(852, 20);
      Toolbars_Dock_Area_Top.ToolbarsManager = utm;
      // 
      // Toolbars_Dock_Area_Bottom
      // 
      Toolbars_Dock_Area_Bottom.AccessibleRole = AccessibleRole.Grouping;
      Toolbars_Dock_Area_Bottom.BackColor = Color.FromArgb(229, 229, 215);
      Toolbars_Dock_Area_Bottom.DockedPosition = DockedPosition.Bottom;
      Toolbars_Dock_Area_Bottom.ForeColor = SystemColors.ControlText;
      Toolbars_Dock_Area_Bottom.Location = new Point(0, 407);
      Toolbars_Dock_Area_Bottom.Name = "Toolbars_Dock_Area_Bottom";
      Toolbars_Dock_Area_Bottom.Size = new Size(852, 0);
      Toolbars_Dock_Area_Bottom.ToolbarsManager = utm;
      // 
      // FormDocumentList
      // 
      AutoScaleDimensions = new SizeF(6f, 13f);
      AutoScaleMode = AutoScaleMode.Font;
      ClientSize = new Size(852, 430);
      Controls.Add(DocumentListForm_Fill_Panel);
      Controls.Add(Toolbars_Dock_Area_Left);
      Controls.Add(Toolbars_Dock_Area_Right);
      Controls.Add(Toolbars_Dock_Area_Top);
      Controls.Add(Toolbars_Dock_Area_Bottom);
      Controls.Add(statusBar);
      Icon = (Icon)resources.GetObject("$this.Icon");
      KeyPreview = true;
      Name = "FormDocumentList";
      Text = "DocumentListForm";
      FormClosed += FormDocumentList_FormClosed;
      KeyPress += FormDocumentList_KeyPress;
      FormClosing += FormDocumentList_FormClosing;
      Load += FormDocumentList_Load;
      ((ISupportInitialize)utm).EndInit();
      DocumentListForm_Fill_Panel.ResumeLayout(false);
      ((ISupportInitialize)ugDocumentsList).EndInit();
      ResumeLayout(false);
    }
  }
}
