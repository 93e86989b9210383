/*
 * Shows an HTML document in an embedded browser so it can be printed. There are two modes. In
 * register mode, a background worker asks the web service to build a register from document links
 * and unpacks the returned HTML. In HTML mode, the markup is given to the constructor and may
 * first be saved to a file. The Print button stays disabled until ShowHtml succeeds. After each
 * navigation the form attaches a click handler and resizes itself to the page, within the main
 * window's bounds. Clicking a marked table cell opens that document through FormEdit.ShowDocument.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Win.UltraWinToolbars;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Classes;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Forms
{
  /// <summary>
  /// Класс печати реестра документов
  /// </summary>
  public class FormPrint : BaseMDIChildForm
  {
    /// <summary>
    /// Register mode: the links are kept for bwGetReport_DoWork, and the status bar manager gets
    /// IsBusy as its busy check.
    /// </summary>
    public FormPrint(string[] links)
    {
      InitializeComponent();
      LoadBounds();

      m_docLinks = links;
      m_mode = PrintMode.PrintReestr;
      m_statusmanager = new StatusBarManager(statusBar, IsBusy);
    }

    public FormPrint(string text)
      :this(text,false)
    {

    }

    /// <summary>
    /// HTML mode: the markup is shown as given at load, and preSave decides whether it is first
    /// written to a file.
    /// </summary>
    public FormPrint(string text, bool preSave)
    {
      InitializeComponent();
      m_preSave = preSave;
      // Cleared here, so webBrowser_Navigated falls back to the open form named FormMain for its
      // size limits.
      MdiParent = null;
      LoadBounds();

      m_htmlCode = text;
      m_mode = PrintMode.PrintHtml;
      //убрали статус-бар
      statusBar.Visible = false;
    }

    #region Описание приватных полей, переменных и перечислений

    /// <summary>
    /// Chosen by the constructor, read by FormPrint_Load to decide between fetching and direct
    /// display.
    /// </summary>
    private readonly PrintMode m_mode;
    private readonly string[] m_docLinks;
    private readonly StatusBarManager m_statusmanager;
    private readonly string m_htmlCode = "";
    private readonly bool m_preSave;

    /// <summary>
    /// Режимы печати
    /// </summary>
    private enum PrintMode
    { PrintReestr, PrintHtml}

    #endregion

    #region Компоненты формы

    private IContainer components;
    private UltraStatusBar statusBar;
    private WebBrowser webBrowser;
    private BackgroundWorker bwGetReport;
    private UltraToolbarsManager utm;
    private UltraToolbarsDockArea Toolbars_Dock_Area_Left;
    private UltraToolbarsDockArea Toolbars_Dock_Area_Right;
    private UltraToolbarsDockArea Toolbars_Dock_Area_Top;
    private UltraToolbarsDockArea Toolbars_Dock_Area_Bottom;

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      UltraStatusPanel ultraStatusPanel1 = new UltraStatusPanel();
      UltraStatusPanel ultraStatusPanel2 = new UltraStatusPanel();
      UltraStatusPanel ultraStatusPanel3 = new UltraStatusPanel();
      UltraToolbar ultraToolbar1 = new UltraToolbar("mainToolbar");
      PopupMenuTool popupMenuTool1 = new PopupMenuTool("printTool");
      ButtonTool buttonTool1 = new ButtonTool("exitTool");
      ButtonTool buttonTool2 = new ButtonTool("exitTool");
      Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
      PopupMenuTool popupMenuTool2 = new PopupMenuTool("printTool");
      Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
      ButtonTool buttonTool3 = new ButtonTool("pageSetupTool");
      ButtonTool buttonTool4 = new ButtonTool("pageSetupTool");
      ComponentResourceManager resources = new ComponentResourceManager(typeof(FormPrint));
      statusBar = new UltraStatusBar();
      webBrowser = new WebBrowser();
      bwGetReport = new BackgroundWorker();
      utm = new UltraToolbarsManager(components);
      Toolbars_Dock_Area_Left = new UltraToolbarsDockArea();
      Toolbars_Dock_Area_Right = new UltraToolbarsDockArea();
      Toolbars_Dock_Area_Top = new UltraToolbarsDockArea();
      Toolbars_Dock_Area_Bottom = new UltraToolbarsDockArea();
      ((ISupportInitialize)utm).BeginInit();
      SuspendLayout();
      // 
      // statusBar
      // 
      statusBar.Location = new Point(0, 436);
      statusBar.Name = "statusBar";
      ultraStatusPanel1.Key = "status";
      ultraStatusPanel1.SizingMode = PanelSizingMode.Automatic;
      ultraStatusPanel1.WrapText = DefaultableBoolean.False;
      ultraStatusPanel2.Key = "progress";
      ultraStatusPanel2.ProgressBarInfo.Label = "Кэширование";
      ultraStatusPanel2.ProgressBarInfo.Maximum = 500;
      ultraStatusPanel2.ProgressBarInfo.Value = 50;
      ultraStatusPanel2.Style = PanelStyle.Progress;
      ultraStatusPanel2.Width = 300;
      ultraStatusPanel3.Key = "period";
      ultraStatusPanel3.SizingMode = PanelSizingMode.Automatic;
      ultraStatusPanel3.ToolTipText = "Расчетный период";
      ultraStatusPanel3.WrapText = DefaultableBoolean.False;
      statusBar.Panels.AddRange(new UltraStatusPanel[] { ultraStatusPanel1, ultraStatusPanel2, ultraStatusPanel3 });
      statusBar.Size = new Size(493, 23);
      statusBar.TabIndex = 9;
      statusBar.ViewStyle = Infragistics.Win.UltraWinStatusBar.ViewStyle.VisualStudio2005;
      // 
      // webBrowser
      // 
      webBrowser.AllowNavigation = false;
      webBrowser.AllowWebBrowserDrop = false;
      webBrowser.Dock = DockStyle.Fill;
      webBrowser.IsWebBrowserContextMenuEnabled = false;
      webBrowser.Location = new Point(0, 23);
      webBrowser.MinimumSize = new Size(20, 20);
      webBrowser.Name = "webBrowser";
      webBrowser.Size = new Size(493, 413);
      webBrowser.TabIndex = 10;
      webBrowser.WebBrowserShortcutsEnabled = false;
      webBrowser.Navigated += webBrowser_Navigated;
      // 
      // bwGetReport
      // 
      bwGetReport.DoWork += bwGetReport_DoWork;
      bwGetReport.RunWorkerCompleted += bwGetReport_RunWorkerCompleted;
      // 
      // utm
      // 
      utm.DesignerFlags = 1;
      utm.DockWithinContainer = this;
      utm.LockToolbars = true;
      utm.ShowFullMenusDelay = 500;
      ultraToolbar1.DockedColumn = 0;
      ultraToolbar1.DockedRow = 0;
      ultraToolbar1.Settings.AllowCustomize = DefaultableBoolean.False;
      ultraToolbar1.Settings.AllowDockBottom = DefaultableBoolean.False;
      ultraToolbar1.Settings.AllowDockLeft = DefaultableBoolean.False;
      ultraToolbar1.Settings.AllowDockRight = DefaultableBoolean.False;
      ultraToolbar1.Settings.AllowFloating = DefaultableBoolean.False;
      ultraToolbar1.Settings.AllowHiding = DefaultableBoolean.False;
      ultraToolbar1.Text = "mainToolbar";
      ultraToolbar1.Tools.AddRange(new ToolBase[] { popupMenuTool1, buttonTool1 });
      utm.Toolbars.AddRange(new UltraToolbar[] { ultraToolbar1 });
      appearance1.Image = resources.GetObject("appearance1.Image");
      buttonTool2.SharedProps.AppearancesSmall.Appearance = appearance1;
      buttonTool2.SharedProps.Caption = "Выход";
      popupMenuTool2.DropDownArrowStyle = DropDownArrowStyle.Segmented;
      appearance2.Image = resources.GetObject("appearance2.Image");
      popupMenuTool2.SharedProps.AppearancesSmall.Appearance = appearance2;
      popupMenuTool2.SharedProps.Caption = "Печать";
      popupMenuTool2.Tools.AddRange(new ToolBase[] { buttonTool3 });
      buttonTool4.SharedProps.Caption = "Параметры страницы";
      utm.Tools.AddRange(new ToolBase[] { buttonTool2, popupMenuTool2, buttonTool4 });
      utm.ToolClick += ultraToolbarsManager_ToolClick;
      // 
      // Toolbars_Dock_Area_Left
      // 
      Toolbars_Dock_Area_Left.AccessibleRole = AccessibleRole.Grouping;
      Toolbars_Dock_Area_Left.BackColor = SystemColors.Control;
      Toolbars_Dock_Area_Left.DockedPosition = DockedPosition.Left;
      Toolbars_Dock_Area_Left.ForeColor = SystemColors.ControlText;
      Toolbars_Dock_Area_Left.Location = new Point(0, 23);
      Toolbars_Dock_Area_Left.Name = "Toolbars_Dock_Area_Left";
      Toolbars_Dock_Area_Left.Size = new Size(0, 413);
      Toolbars_Dock_Area_Left.ToolbarsManager = utm;
      // 
      // Toolbars_Dock_Area_Right
      // 
      Toolbars_Dock_Area_Right.AccessibleRole = AccessibleRole.Grouping;
      Toolbars_Dock_Area_Right.BackColor = SystemColors.Control;
      Toolbars_Dock_Area_Right.DockedPosition = DockedPosition.Right;
      Toolbars_Dock_Area_Right.ForeColor = SystemColors.ControlText;
      Toolbars_Dock_Area_Right.Location = new Point(493, 23);
      Toolbars_Dock_Area_Right.Name = "Toolbars_Dock_Area_Right";
      Toolbars_Dock_Area_Right.Size = new Size(0, 413);
      Toolbars_Dock_Area_Right.ToolbarsManager = utm;
      // 
      // Toolbars_Dock_Area_Top
      // 
      Toolbars_Dock_Area_Top.AccessibleRole = AccessibleRole.Grouping;
      Toolbars_Dock_Area_Top.BackColor = SystemColors.Control;
      Toolbars_Dock_Area_Top.DockedPosition = DockedPosition.Top;
      Toolbars_Dock_Area_Top.ForeColor = SystemColors.ControlText;
      Toolbars_Dock_Area_Top.Location = new Point(0, 0);
      Toolbars_Dock_Area_Top.Name = "Toolbars_Dock_Area_Top";
      Toolbars_Dock_Area_Top.Size = new Size(493, 23);
      Toolbars_Dock_Area_Top.ToolbarsManager = utm;
      // 
      // Toolbars_Dock_Area_Bottom
      // 
      Toolbars_Dock_Area_Bottom.AccessibleRole = AccessibleRole.Grouping;
      Toolbars_Dock_Area_Bottom.BackColor = SystemColors.Control;
      Toolbars_Dock_Area_Bottom.DockedPosition = DockedPosition.Bottom;
      Toolbars_Dock_Area_Bottom.ForeColor = SystemColors.ControlText;
      Toolbars_Dock_Area_Bottom.Location = new Point(0, 436);
      Toolbars_Dock_Area_Bottom.Name = "Toolbars_Dock_Area_Bottom";
      Toolbars_Dock_Area_Bottom.Size = new Size(493, 0);
      Toolbars_Dock_Area_Bottom.ToolbarsManager = utm;
      // 
      // FormPrint
      // 
      AutoScaleDimensions = new SizeF(6f, 13f);
      AutoScaleMode = AutoScaleMode.Font;
      ClientSize = new Size(493, 459);
      Controls.Add(webBrowser);
      Controls.Add(Toolbars_Dock_Area_Left);
      Controls.Add(Toolbars_Dock_Area_Right);
      Controls.Add(Toolbars_Dock_Area_Top);
      Controls.Add(Toolbars_Dock_Area_Bottom);
      Controls.Add(statusBar);
      Icon = (Icon)resources.GetObject("$this.Icon");
      KeyPreview = true;
      MinimumSize = new Size(300, 200);
      Name = "FormPrint";
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      Text = "Печать реестра документов";
      KeyPress += FormPrint_KeyPress;
      FormClosing += FormReestrPrint_FormClosing;
      Load += FormPrint_Load;
      ((ISupportInitialize)utm).EndInit();
      ResumeLayout(false);
    }

    #endregion

    #region Обработчики событий

    /// <summary>
    /// Выполняет первичное формирование реестра
    /// </summary>
    private void FormPrint_Load(object sender, EventArgs e)
    {
      // Printing is blocked until ShowHtml loads a page, so an empty browser is never printed.
      utm.Tools["printTool"].SharedProps.Enabled = false;

      switch (m_mode)
      {
        case PrintMode.PrintReestr:
          ClientLogger.Debug("Открытие формы реестра");
          // The report is fetched off the UI thread, and bwGetReport_RunWorkerCompleted handles
          // the result back on it.
          bwGetReport.RunWorkerAsync();
          m_statusmanager.StartProgress("Загрузка реестра для печати", false);
        break;

        case PrintMode.PrintHtml:
          ShowHtml(m_htmlCode);
        break;
      }
    }

    /// <summary>
    /// Returns false once the status bar is disposed, so the manager stops treating the form as
    /// busy after it closes.
    /// </summary>
    private bool IsBusy()
    {
      if (statusBar == null || statusBar.IsDisposed)
        return false;
      return bwGetReport.IsBusy;
    }

    /// <summary>
    /// Выполняет основной код
    /// </summary>
    private void bwGetReport_DoWork(object sender, DoWorkEventArgs e)
    {
      try
      {
        ClientLogger.Debug("Получаем реестр через web-сервис");
        
        ServerGetResult serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
        // A failed connection result is passed on as the worker result unchanged, and the
        // completed handler reports it.
        if (!serviceResult.Success)
        {
          e.Result = serviceResult;
          return;
        }

        ServerResult result = serviceResult.Service.CreateReestrReport(SmartClientSettings.ConnectionString, m_docLinks);
        if (result.Success)
        {
          ServerQueryResult queryResult = result as ServerQueryResult;
          // Data comes back packed as bytes and is replaced by the unpacked string, which the
          // completed handler casts Data to.
          queryResult.Data = Utils.UnPackData<string>(queryResult.Data as byte[]);
        }
        else
        {
          ClientLogger.Error(string.Format("Ошибка на сервисе при печати реестра платежных поручений. {0}", result.LogMessage));
        }
        e.Result = result;
      }
      catch (Exception ex)
      {
        ClientLogger.Error("Ошибка создания отчета реестра", ex);
        // Any exception becomes a result object, so the completed handler always gets something to
        // test rather than a worker error.
        e.Result = ServiceWrapper.GetResultObject(null, ex);
      }
    }

    /// <summary>
    /// Выводит полученные данные
    /// </summary>
    private void bwGetReport_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      ServerResult result = e.Result as ServerResult;
      // A true return from ShowErrMsg ends the handler before any display, so failures never reach
      // the browser.
      if (CommonUtils.ShowErrMsg(result, "Ошибка получения документов в виде реестра. "))
        return;

      ClientLogger.Debug("Выводим полученный отчет");

      ShowHtml((result as ServerQueryResult).Data as string);
    }

    /// <summary>
    /// Отображает html в браузере
    /// </summary>
    private void ShowHtml(string html)
    {
      try
      {
        // With preSave, the page is written to protocol.html in the PROTOCOLS directory,
        // overwritten each time, in the system default encoding, then opened from disk; otherwise
        // the markup is set directly.
        if (m_preSave)
        {
          string fileName = string.Format("{0}\\protocol.html", Mapper.DirPath("PROTOCOLS"));
          StreamWriter writer = new StreamWriter(fileName, false, Encoding.Default);
          writer.Write(html);
          writer.Close();
          webBrowser.Navigate("file://" + fileName);
        }
        else
        {
          webBrowser.DocumentText = html;
        }
        // Reached only if loading threw nothing, so a failed load leaves printing disabled.
        utm.Tools["printTool"].SharedProps.Enabled = true;
      }
      catch (Exception ex)
      {
        ClientLogger.Error("Ошибка инициализации webBrowser полученным значением", ex);
        MessageBox.Show("Ошибка просмотра документа", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// отлавливаем нужные нам клики по секциям
    /// </summary>
    private void DocumentClick(object sender, HtmlElementEventArgs e)
    {
      try
      {
        // An active element is needed because the clicked cell is read from it, not from the
        // event.
        if (webBrowser.Document == null || webBrowser.Document.ActiveElement == null)
          return; //не события мыши

        HtmlElement element = webBrowser.Document.ActiveElement;

        //считаем, что на реестре только таблица. Разбираем
        if (!element.TagName.Equals("TD", StringComparison.InvariantCultureIgnoreCase) || element.Children.Count == 0
            || !element.Children[0].TagName.Equals("SPAN", StringComparison.InvariantCultureIgnoreCase))
            return;

        // Only a TD whose first child is a SPAN gets here, and that span carries the two
        // attributes.
        element = element.Children[0];

        if (!element.OuterHtml.Contains("VFPScriptParams") || !element.OuterHtml.Contains("VFPScriptObjCode"))
          return; //не надо уже

        // Example: a span with VFPScriptParams="abc" and VFPScriptObjCode="x1". Each substring
        // starts at its attribute name. Splitting on '=' takes the value part, such as "abc"
        // followed by the next attribute name. Double quotes become single quotes, and the text
        // between the first pair of quotes is kept, giving link abc and objectCode x1.
        string link = element.OuterHtml.Substring(element.OuterHtml.IndexOf("VFPScriptParams"));
        string objectCode = element.OuterHtml.Substring(element.OuterHtml.IndexOf("VFPScriptObjCode"));

        link = link.Split('=')[1].Replace("\"", "'");
        objectCode = objectCode.Split('=')[1].Replace("\"", "'");
        link = link.Substring(link.IndexOf("'") + 1);
        link = link.Substring(0, link.IndexOf("'"));

        objectCode = objectCode.Substring(objectCode.IndexOf("'") + 1);
        objectCode = objectCode.Substring(0, objectCode.IndexOf("'"));

        FormEdit.ShowDocument(objectCode, link);
      }
      catch (Exception ex)
      {
        ClientLogger.Error("Ошибка обработки click в HtmlDocument", ex);
      }

      // Set even after an error in the handler.
      e.ReturnValue = true;
    }

    /// <summary>
    /// печатает реестр или устанавливает параметры страницы
    /// </summary>
    private void ultraToolbarsManager_ToolClick(object sender, ToolClickEventArgs e)
    {
      // Keys match the tool names created in InitializeComponent; any other key is ignored.
      switch (e.Tool.Key)
      {
        case "printTool":
          try
          {
            ClientLogger.Debug("Печатаем реестр документов");
            webBrowser.ShowPrintDialog();
          }
          catch (Exception ex)
          {
            ClientLogger.Error("Ошибка печати документов в виде реестра", ex);
            MessageBox.Show("Ошибка печати реестра", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
          break;

        case "pageSetupTool":
          try
          {
            ClientLogger.Debug("Настраиваем параметры страницы");
            webBrowser.ShowPageSetupDialog();
          }
          catch (Exception ex)
          {
            ClientLogger.Error("Ошибка настройки параметров страницы", ex);
            MessageBox.Show("Ошибка настройки параметров страницы", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
          break;
        case "exitTool":
          Close();
          break;
      }
    }

    /// <summary>
    /// Подгоняет размеры формы под загруженный документ
    /// </summary>
    private void webBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
    {
      // The click handler is attached to the page just navigated to; links in the register
      // depend on it being attached.
      webBrowser.Document.Click += DocumentClick;
      //получаем параметры ширины и высоты полученной страницы
      int docWidthTemp = base.Width + (webBrowser.Document.Body.ScrollRectangle.Width -
                                      webBrowser.Document.Body.ClientRectangle.Width);
      // Example: form height 459, page scroll height 1000, body client height 413, gives 459 + 587
      // = 1046 as the height needed to show the whole page.
      int docHeightTemp = base.Height + (webBrowser.Document.Body.ScrollRectangle.Height -
                                        webBrowser.Document.Body.ClientRectangle.Height);
      
      // если документ открыт из MDI, то форма открывается на всю ширину и высоту
      Form parentFrm = MdiParent ?? Application.OpenForms["FormMain"];

      // Height is limited by the parent's client height less its main menu strip. Width uses the
      // parent's client rectangle with no such reduction.
      int docMdiWidth = parentFrm.ClientSize.Width;
      int docMdiHeight = parentFrm.ClientSize.Height;
      if (parentFrm.MainMenuStrip != null)
      {
        docMdiHeight -= parentFrm.MainMenuStrip.Height;
      }

      // высота
      if (docHeightTemp > docMdiHeight)
      {
        // A page taller than the parent window is capped at the parent's client height less its menu.
        base.Height = docMdiHeight;
      }
      else
      {
        base.Height = docHeightTemp;
      }

      // ширина
      if (docWidthTemp > parentFrm.ClientRectangle.Width)
      {
        // A page wider than the parent is capped at the parent's width; otherwise the form takes
        // the computed width.
        base.Width = parentFrm.ClientRectangle.Width;
      }
      else
      {
        base.Width = docWidthTemp;
      }
    }

    private void FormReestrPrint_FormClosing(object sender, FormClosingEventArgs e)
    {
      if (webBrowser != null && !webBrowser.IsDisposed)
          webBrowser.Dispose();

      // Detached so a report that completes after closing is not sent to the disposed browser.
      bwGetReport.RunWorkerCompleted -= bwGetReport_RunWorkerCompleted;

      // Saving runs last, after the browser and worker handler are released.
      SaveBounds();
    }

    /// <summary>
    /// Обработка событий формы
    /// </summary>
    private void FormPrint_KeyPress(object sender, KeyPressEventArgs e)
    {
      // 27 is the Escape character; with KeyPreview on, the form sees it even while the browser
      // has focus.
      if (e.KeyChar == 27)
        Close();
    }
    #endregion
  }
}
