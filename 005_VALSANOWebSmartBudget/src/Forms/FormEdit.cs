/*
 * Hosts the editing window for one Document. The constructors create or accept the document and
 * apply size limits from its schema. The Load handler draws the layout into the single tab and
 * then starts a chain of asynchronous steps: context menus are prepared on a background worker,
 * then either a fixed Save/Exit toolbar or a server-defined toolbar is built, and only after that
 * does PrepareDocumentForm fill the form from cache or from the server. Edits to controls or data
 * set m_askForSave, which the closing handler uses to offer saving. Toolbar clicks, context-menu
 * clicks and the Escape key become plugin calls whose named arguments ArgResolver supplies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Win.UltraWinTabControl;
using Infragistics.Win.UltraWinToolbars;

using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

using global::KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Forms
{
	/// <summary>
	/// Форма редактирования документа
	/// </summary>
	public class FormEdit : BaseMDIChildForm
	{
		#region Windows Form Designer generated code
		private System.ComponentModel.IContainer components;
		private Infragistics.Win.UltraWinToolTip.UltraToolTipManager ultraToolTipManager;
		private Infragistics.Win.UltraWinTabControl.UltraTabControl utcContainer;
		private Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage ultraTabSharedControlsPage1;
		internal Infragistics.Win.UltraWinStatusBar.UltraStatusBar statusBar;
		private Infragistics.Win.UltraWinTabControl.UltraTabPageControl tab1;
		private Infragistics.Win.UltraWinToolbars.UltraToolbarsManager utm;
		private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea Toolbars_Dock_Area_Left;
		private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea Toolbars_Dock_Area_Right;
		private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea Toolbars_Dock_Area_Top;
		private Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea Toolbars_Dock_Area_Bottom;

		/// <summary>
		/// Releases the designer container, which owns the toolbars manager and tooltip manager
		/// created with it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the designer layout: the status bar gets panels keyed status, progress and
		/// period, the locked toolbars manager sends every click to utmEdit_ToolClick, and
		/// KeyPreview lets FormEdit_KeyPress see keys before the focused control does.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			Infragistics.Win.UltraWinStatusBar.UltraStatusPanel ultraStatusPanel1 = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
			Infragistics.Win.UltraWinStatusBar.UltraStatusPanel ultraStatusPanel2 = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
			Infragistics.Win.UltraWinStatusBar.UltraStatusPanel ultraStatusPanel3 = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
			Infragistics.Win.UltraWinToolbars.UltraToolbar ultraToolbar1 = new Infragistics.Win.UltraWinToolbars.UltraToolbar("UltraToolbar1");
			Infragistics.Win.UltraWinTabControl.UltraTab ultraTab1 = new Infragistics.Win.UltraWinTabControl.UltraTab();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormEdit));
			this.tab1 = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
			this.statusBar = new Infragistics.Win.UltraWinStatusBar.UltraStatusBar();
			this.utm = new Infragistics.Win.UltraWinToolbars.UltraToolbarsManager(this.components);
			this.Toolbars_Dock_Area_Left = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
			this.Toolbars_Dock_Area_Right = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
			this.Toolbars_Dock_Area_Top = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
			this.Toolbars_Dock_Area_Bottom = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
			this.ultraToolTipManager = new Infragistics.Win.UltraWinToolTip.UltraToolTipManager(this.components);
			this.utcContainer = new Infragistics.Win.UltraWinTabControl.UltraTabControl();
			this.ultraTabSharedControlsPage1 = new Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage();
			((System.ComponentModel.ISupportInitialize)(this.utm)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.utcContainer)).BeginInit();
			this.utcContainer.SuspendLayout();
			this.SuspendLayout();
			// 
			// tab1
			// 
			this.tab1.Location = new System.Drawing.Point(1, 20);
			this.tab1.Name = "tab1";
			this.tab1.Size = new System.Drawing.Size(790, 602);
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 643);
			this.statusBar.Name = "statusBar";
			ultraStatusPanel1.Key = "status";
			ultraStatusPanel1.SizingMode = Infragistics.Win.UltraWinStatusBar.PanelSizingMode.Spring;
			ultraStatusPanel2.Key = "progress";
			ultraStatusPanel2.ProgressBarInfo.Maximum = 500;
			ultraStatusPanel2.Style = Infragistics.Win.UltraWinStatusBar.PanelStyle.Progress;
			ultraStatusPanel2.Width = 300;
			ultraStatusPanel3.Key = "period";
			ultraStatusPanel3.SizingMode = Infragistics.Win.UltraWinStatusBar.PanelSizingMode.Spring;
			ultraStatusPanel3.ToolTipText = "Расчетный период";
			ultraStatusPanel3.WrapText = Infragistics.Win.DefaultableBoolean.False;
			this.statusBar.Panels.AddRange(new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel[] {
				ultraStatusPanel1,
				ultraStatusPanel2,
				ultraStatusPanel3});
			this.statusBar.Size = new System.Drawing.Size(792, 23);
			this.statusBar.TabIndex = 0;
			this.statusBar.Text = "ultraStatusBar1";
			this.statusBar.ViewStyle = Infragistics.Win.UltraWinStatusBar.ViewStyle.Office2003;
			// 
			// utm
			// 
			this.utm.AlwaysShowMenusExpanded = Infragistics.Win.DefaultableBoolean.True;
			this.utm.DesignerFlags = 1;
			this.utm.DockWithinContainer = this;
			this.utm.LockToolbars = true;
			this.utm.RuntimeCustomizationOptions = Infragistics.Win.UltraWinToolbars.RuntimeCustomizationOptions.None;
			this.utm.ShowFullMenusDelay = 500;
			this.utm.ShowQuickCustomizeButton = false;
			this.utm.Style = Infragistics.Win.UltraWinToolbars.ToolbarStyle.Office2003;
			ultraToolbar1.DockedColumn = 0;
			ultraToolbar1.DockedRow = 0;
			ultraToolbar1.Text = "Правка документа";
			this.utm.Toolbars.AddRange(new Infragistics.Win.UltraWinToolbars.UltraToolbar[] {
				ultraToolbar1});
			this.utm.ToolbarSettings.AllowHiding = Infragistics.Win.DefaultableBoolean.False;
			this.utm.ToolClick += new Infragistics.Win.UltraWinToolbars.ToolClickEventHandler(this.utmEdit_ToolClick);
			// 
			// Toolbars_Dock_Area_Left
			// 
			this.Toolbars_Dock_Area_Left.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
			this.Toolbars_Dock_Area_Left.BackColor = System.Drawing.Color.FromArgb(229, 229, 215);
			this.Toolbars_Dock_Area_Left.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Left;
			this.Toolbars_Dock_Area_Left.ForeColor = System.Drawing.SystemColors.ControlText;
			this.Toolbars_Dock_Area_Left.Location = new System.Drawing.Point(0, 20);
			this.Toolbars_Dock_Area_Left.Name = "Toolbars_Dock_Area_Left";
			this.Toolbars_Dock_Area_Left.Size = new System.Drawing.Size(0, 623);
			this.Toolbars_Dock_Area_Left.ToolbarsManager = this.utm;
			// 
			// Toolbars_Dock_Area_Right
			// 
			this.Toolbars_Dock_Area_Right.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
			this.Toolbars_Dock_Area_Right.BackColor = System.Drawing.Color.FromArgb(229, 229, 215);
			this.Toolbars_Dock_Area_Right.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Right;
			this.Toolbars_Dock_Area_Right.ForeColor = System.Drawing.SystemColors.ControlText;
			this.Toolbars_Dock_Area_Right.Location = new System.Drawing.Point(792, 20);
			this.Toolbars_Dock_Area_Right.Name = "Toolbars_Dock_Area_Right";
			this.Toolbars_Dock_Area_Right.Size = new System.Drawing.Size(0, 623);
			this.Toolbars_Dock_Area_Right.ToolbarsManager = this.utm;
			// 
			// Toolbars_Dock_Area_Top
			// 
			this.Toolbars_Dock_Area_Top.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
			this.Toolbars_Dock_Area_Top.BackColor = System.Drawing.Color.FromArgb(229, 229, 215);
			this.Toolbars_Dock_Area_Top.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Top;
			this.Toolbars_Dock_Area_Top.ForeColor = System.Drawing.SystemColors.ControlText;
			this.Toolbars_Dock_Area_Top.Location = new System.Drawing.Point(0, 0);
			this.Toolbars_Dock_Area_Top.Name = "Toolbars_Dock_Area_Top";
			this.Toolbars_Dock_Area_Top.Size = new System.Drawing.Size(792, 20);
			this.Toolbars_Dock_Area_Top.ToolbarsManager = this.utm;
			// 
			// Toolbars_Dock_Area_Bottom
			// 
			this.Toolbars_Dock_Area_Bottom.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
			this.Toolbars_Dock_Area_Bottom.BackColor = System.Drawing.Color.FromArgb(229, 229, 215);
			this.Toolbars_Dock_Area_Bottom.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Bottom;
			this.Toolbars_Dock_Area_Bottom.ForeColor = System.Drawing.SystemColors.ControlText;
			this.Toolbars_Dock_Area_Bottom.Location = new System.Drawing.Point(0, 643);
			this.Toolbars_Dock_Area_Bottom.Name = "Toolbars_Dock_Area_Bottom";
			this.Toolbars_Dock_Area_Bottom.Size = new System.Drawing.Size(792, 0);
			this.Toolbars_Dock_Area_Bottom.ToolbarsManager = this.utm;
			// 
			// ultraToolTipManager
			// 
			this.ultraToolTipManager.AutoPopDelay = 15000;
			this.ultraToolTipManager.ContainingControl = this;
			this.ultraToolTipManager.ToolTipImage = Infragistics.Win.ToolTipImage.Info;
			this.ultraToolTipManager.ToolTipTitle = "Информация";
			// 
			// utcContainer
			// 
			this.utcContainer.Controls.Add(this.ultraTabSharedControlsPage1);
			this.utcContainer.Controls.Add(this.tab1);
			this.utcContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.utcContainer.Location = new System.Drawing.Point(0, 20);
			this.utcContainer.Name = "utcContainer";
			this.utcContainer.SharedControlsPage = this.ultraTabSharedControlsPage1;
			this.utcContainer.Size = new System.Drawing.Size(792, 623);
			this.utcContainer.Style = Infragistics.Win.UltraWinTabControl.UltraTabControlStyle.Office2007Ribbon;
			this.utcContainer.TabIndex = 11;
			ultraTab1.TabPage = this.tab1;
			ultraTab1.Text = "Документ";
			this.utcContainer.Tabs.AddRange(new Infragistics.Win.UltraWinTabControl.UltraTab[] {
				ultraTab1});
			this.utcContainer.ViewStyle = Infragistics.Win.UltraWinTabControl.ViewStyle.Office2003;
			// 
			// ultraTabSharedControlsPage1
			// 
			this.ultraTabSharedControlsPage1.Location = new System.Drawing.Point(-10000, -10000);
			this.ultraTabSharedControlsPage1.Name = "ultraTabSharedControlsPage1";
			this.ultraTabSharedControlsPage1.Size = new System.Drawing.Size(790, 602);
			// 
			// FormEdit
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(792, 666);
			this.Controls.Add(this.utcContainer);
			this.Controls.Add(this.Toolbars_Dock_Area_Left);
			this.Controls.Add(this.Toolbars_Dock_Area_Right);
			this.Controls.Add(this.Toolbars_Dock_Area_Top);
			this.Controls.Add(this.Toolbars_Dock_Area_Bottom);
			this.Controls.Add(this.statusBar);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.Name = "FormEdit";
			this.Text = "FormEdit";
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormEdit_KeyPress);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormEdit_FormClosing);
			this.Load += new System.EventHandler(this.FormEdit_Load);
			((System.ComponentModel.ISupportInitialize)(this.utm)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.utcContainer)).EndInit();
			this.utcContainer.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		#region underlied data
		/// <summary>
		/// Нужно ли спрашивать о сохранении документа при закрытии
		/// </summary>
		private bool m_askForSave = false;

		/// <summary>
		/// Selects the fixed Save/Exit mode. Only the three-argument document constructor sets it,
		/// so every other constructor leaves it false. When true, the form skips the ID panel,
		/// saved bounds and schema size limits, and it dispatches toolbar clicks by key instead of
		/// by plugin tag.
		/// </summary>
		private readonly bool m_basicButtons;

		/// <summary>
		/// Загружаемый документ
		/// </summary>
		internal Document m_document;

		/// <summary>
		/// Управляющий в панелью сообщений
		/// </summary>
		private StatusBarManager m_statusmanager;
		#endregion

		#region public props
		/// <summary>

		/// Загружаемый документ
		/// </summary>
		public Document Document
		{
			get
			{
				return m_document;
			}
		}
		#endregion

		#region .ctor[s]
		/// <summary>
		/// Инициализация
		/// </summary>
		/// <param name="documentSchema">Схема документа</param>
		/// <param name="documentsList">Список документов</param>
		public FormEdit(DocumentSchema documentSchema, DocumentList documentsList)
		{
			// Creates a new document with link "0" in the given list; the parameterless
			// LoadPosition runs here before SetFormParams loads the schema-specific position.
			InitializeComponent();
			LoadPosition();
			m_document = new Document(documentSchema, "0", documentsList);
			SetFormParams(documentSchema);
		}
		public FormEdit(DocumentSchema documentSchema, DocumentList documentsList, string link)
		{
			InitializeComponent();
			m_document = new Document(documentSchema, "0", documentsList);
			SetFormParams(documentSchema);
			if (m_document == null)
				throw new Exception("Ошибка создания документа [m_document == null]");
			if (m_document.Data == null)
				throw new Exception("Ошибка создания документа [m_document.Data == null]");
			if (m_document.Data.Values == null)
				throw new Exception("Ошибка создания документа [m_document.Data.Values == null]");
			// The header table is the one at HeaderIndex and must have a link_self column; for
			// tree-view schemas the given link is written into its first row, so that row must
			// already exist.
			if (!m_document.Data.Values.Tables[m_document.HeaderIndex].Columns.Contains("link_self"))
				throw new Exception("Ошибка создания документа [Нет поля link_self]");
			if (HierarchicalDictionary.IsTreeView(m_document.Schema))
				m_document.Data.Values.Tables[m_document.HeaderIndex].Rows[0]["link_self"] = link;
		}

		/// <summary>
		/// Инициализация
		/// </summary>
		public FormEdit(DocumentSchema documentSchema, string documentLink, DocumentList documentsList)
		{
			InitializeComponent();
			m_document = new Document(documentSchema, documentLink, documentsList);
			SetFormParams(documentSchema);
		}

		/// <summary>
		/// Инициализация
		/// </summary>
		/// <param name="doc">Документ для редактирования</param>
		public FormEdit(Document doc)
		{
			InitializeComponent();
			m_document = doc;
			SetFormParams(doc.Schema);
		}
		/// <summary>
		/// Инициализация
		/// </summary>
		/// <param name="doc">Документ для редактирования</param>
		public FormEdit(Document doc, bool isDialogForm)
			: base(isDialogForm)
		{
			InitializeComponent();
			m_document = doc;
			SetFormParams(doc.Schema);
		}
		/// <summary>
		/// Инициализация
		/// </summary>
		/// <param name="doc">Документ для редактирования</param>
		/// <param name="basicButtons">Отображать кнопки "Сохранить и закрыть" <u>всегда</u></param>
		public FormEdit(Document doc, bool isDialogForm, bool basicButtons) :
			base(isDialogForm)
		{
			InitializeComponent();
			m_document = doc;
			// Must be assigned before SetFormParams, which returns early for basic-button forms.
			m_basicButtons = basicButtons;
			SetFormParams(doc.Schema);
		}
		#endregion

		#region event handlers and inner event subscriptions
		private void FormEdit_Load(object sender, EventArgs e)
		{
			//Создаем статус-меню, ожидание получения контестного меню
			m_statusmanager = new StatusBarManager(this.statusBar, null);
			// A document without a schema or object properties cannot be drawn or titled, so the
			// form reports this and closes before any asynchronous work starts.
			if (m_document == null || m_document.Schema == null || m_document.Schema.ObjectProperties == null)
			{
				MessageBox.Show(string.Format("Ошибка открытия документа, некорректная схема документа."), "Ошибка.", MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.Close();
				return;
			}

			if (!m_basicButtons)
			{
				this.statusBar.Panels.Add("ID");
				this.statusBar.Panels["ID"].Text = string.Format("ID: {0}", m_document.Link);
				this.statusBar.Panels["ID"].SizingMode = Infragistics.Win.UltraWinStatusBar.PanelSizingMode.Spring;
			}
			this.Text = m_document.Schema.ObjectProperties.Name;
			//Загружаем макет
			m_document.Draw(tab1, this.ultraToolTipManager, true);
			m_statusmanager.ShowProgress = true;
			// Context menus are prepared off the UI thread; getContextMenu_RunWorkerCompleted
			// hides this progress and continues the chain.
			Utils.StartToWork(getContextMenu_DoWork, getContextMenu_RunWorkerCompleted, null);
			m_statusmanager.StartProgress("Загрузка контекстного меню.", true);

			if (!m_basicButtons)
			{
				LoadBounds(Document.Schema.ObjectProperties.Code);
			}

			// Removing each handler before adding it leaves a single subscription even if this
			// form's handlers were already attached to the document.
			m_document.Controls.ControlChanged -= new Interfaces.ControlHandler(DocumentChanged);
			m_document.Data.RowChanged -= new EventHandler(DocumentChanged);
			m_document.Controls.ControlChanged += new Interfaces.ControlHandler(DocumentChanged);
			m_document.Data.RowChanged += new EventHandler(DocumentChanged);

		}

		/// <summary>
		/// Both control changes and data row changes land here. LoadDocument, SaveToLocal and a
		/// successful background save clear the flag again.
		/// </summary>
		private void DocumentChanged(object sender, object args)
		{
			m_askForSave = true;
		}

		/// <summary>
		/// Устанавливает параметры формы
		/// </summary>
		/// <param name="documentSchema">Схема документа</param>
		private void SetFormParams(IDocumentSchema documentSchema)
		{
			LoadPosition(documentSchema.ObjectProperties.Code);
			if (m_basicButtons)
			{
				return;
			}
			// Errors here are logged and swallowed, so bad schema sizes never stop the form from
			// opening.
			try
			{
				ClientLogger.Debug("Задаем ограничения по размерам формы");
				ClientLogger.Debug(String.Format("MinSize=({0}), Size=({1}), MaxSize=({2})",
					documentSchema.Properties.MinSize, documentSchema.Properties.Size, documentSchema.Properties.MaxSize));
				this.MinimumSize = documentSchema.Properties.MinSize;
				// A schema minimum with either dimension zero falls back to 740x350; for example
				// MinSize (0, 400) becomes (740, 350), not (740, 400).
				if ((this.MinimumSize.Height == 0) || (this.MinimumSize.Width == 0))
				{
					this.MinimumSize = new System.Drawing.Size(740, 350);
				}
				this.MaximumSize = documentSchema.Properties.MaxSize;
				// The schema size is applied only when both dimensions are positive; otherwise the
				// current size stays.
				if (documentSchema.Properties.Size.Height > 0 &&
					documentSchema.Properties.Size.Width > 0)
				{
					this.Size = documentSchema.Properties.Size;
				}
				ClientLogger.Debug("Ограничения заданы");
			}
			catch (Exception ex)
			{
				ClientLogger.Error("Не удалось задать ограничения по размерам формы", ex);
			}
		}

		/// <summary>
		/// Обработчик закрытия формы - проверка на сохранение
		/// </summary>
		private void FormEdit_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Nothing is asked for unchanged forms or for documents marked as initial.
			if (m_askForSave && !m_document.IsInitialDocument)
			{
				DialogResult result = MessageBox.Show("Сохранить измененные данные?", "Внимание", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
				if (result == DialogResult.Cancel)
				{
					e.Cancel = true;
					return;
				}
				if (result == DialogResult.Yes)
				{
					if (m_basicButtons)
					{
						// The save runs in the background; the form stays open until it ends, and
						// Save_Completed closes it once the document is saved.
						HandleSave();
						e.Cancel = true;
						return;
					}
					else
					{
						// A null plugin result lets the close go on; only a boolean false cancels
						// it.
						object saveResult = ExecutePlugin("SmartBudget.SaveDocument");
						if (saveResult != null && !(bool)saveResult)
						{
							e.Cancel = true;
							return;
						}
					}
				}
			}

			// Reached on every close that is not cancelled. This includes the second close issued
			// by Save_Completed, which finds m_askForSave already false and skips the prompt.
			SaveBounds(Document.Schema.ObjectProperties.Code);
			Document.Layout.Save();
			m_document.Close();
		}
		/// <summary>
		/// Runs on the worker thread; any failure is only logged, so the completion handler still
		/// builds whatever menus it can.
		/// </summary>
		private void getContextMenu_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				foreach (WTree tree in m_document.Controls.DocumentTreeList)
				{
					tree.SetContextMenu();
				}
			}
			catch (Exception ex)
			{
				ClientLogger.Error("Ошибка загрузки контекстного меню", ex);
			}
		}

		private void getContextMenu_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			m_statusmanager.ShowProgress = false;
			foreach (WTree tree in m_document.Controls.DocumentTreeList)
			{
				// Trees that return no menu are skipped; each built menu sends its clicks through
				// the same handler as the main toolbar.
				UltraToolbarsManager menu = tree.BuildContextMenu();
				if (menu != null)
				{
					menu.ToolClick += new Infragistics.Win.UltraWinToolbars.ToolClickEventHandler(utmEdit_ToolClick);
				}
			}
			// Basic mode needs no server toolbar, so filling starts at once; otherwise
			// PrepareDocumentForm waits for getToolBar_Completed.
			if (m_basicButtons)
			{
				BuildBasicToolbar();
				PrepareDocumentForm();
			}
			else
			{
				GetToolbarAsync();
			}
		}

		/// <summary>
		/// Each entry holds a caption, an image key and a tool key. The empty Tag does no harm
		/// because basic mode dispatches by key and never reads tags.
		/// </summary>
		private void BuildBasicToolbar()
		{
			string[][] toolsToAdd = new string[][]{
				new string[]{ "Сохранить", "SAVE", "saveButton" },
				new string[]{ "Выход", "EXIT", "exitButton" }
			};
			foreach (string[] toAdd in toolsToAdd)
			{
				Image img = AssemblyHandler.GetImage(toAdd[1]);
				ButtonTool tool = new ButtonTool(toAdd[2]);
				utm.Tools.Add(tool);
				utm.Toolbars[0].Tools.AddTool(toAdd[2]);
				tool.Tag = "";
				tool.SharedProps.ToolTipText = toAdd[0];
				tool.SharedProps.Caption = toAdd[0];
				tool.SharedProps.AppearancesSmall.Appearance.Image = img;
				tool.SharedProps.AppearancesLarge.Appearance.Image = img;
			}
		}

		private void GetToolbarAsync()
		{
			// The navigator link stays empty when the document has no list, as with documents
			// opened by ShowDocument.
			string navigatorLink = "";
			if (m_document != null &&
				m_document.DocList != null)
			{
				navigatorLink = m_document.DocList.NavigatorLink;
			}
			ToolBarManager loader = ToolBarManager.PrepareToolBarManager(m_document.Schema.ObjectProperties.Code, true, navigatorLink);
			ObjectManager objectManager = ObjectManager.PrepareManager(loader);
			if (objectManager == null)
			{
				// With no manager to wait for, the completion handler runs at once with null, and
				// its error check decides whether the form closes.
				getToolBar_Completed(null, null);
				return;
			}
			m_statusmanager.ShowProgress = true;
			objectManager.ObjectRecieved += new ObjectLoadedHandler(getToolBar_Completed);
			objectManager.GetManagedAsync();
			m_statusmanager.StartProgress("Загрузка панели инструментов.", true);
		}

		private void getToolBar_Completed(IManagableObject managable, object data)
		{
			ToolBarManager manager = managable as ToolBarManager;
			m_statusmanager.ShowProgress = false;
			// On a failed load the form closes without filling. A successful toolbar is built with
			// the schema's access rights before the document is filled.
			if (CommonUtils.ShowErrMsg(manager, "Ошибка при загрузке панели инструментов. "))
			{
				this.Close();
				return;
			}
			manager.BuildToolBar(utm, m_document.Schema.ObjectAccess);
			//После построения тулбара
			PrepareDocumentForm();
		}

		/// <summary>
		/// Подготовка внутренней части формы
		/// </summary>
		private void PrepareDocumentForm()
		{
			//После построения тулбара
			if (utm.MdiMergeable && utm.MdiParentManager != null)
			{
				//Необходимо для случаев MDI - после постоения панели инструментов вызываем обновление слияния панелей инструментов
				utm.RefreshMerge();
			}
			// There are three routes: cached documents are restored locally, documents whose link
			// contains a hyphen are filled without a server request, and all others need the
			// server.
			if (m_document.IsCached)
			{
				m_document.LoadFromCache();
				LoadDocument();
				return;
			}
			else if (!m_document.IsCached && m_document.Link.IndexOf("-") != -1)
			{
				LoadDocument();
				return;
			}

			// Outside the LAN, a non-initial document is fetched only if the user agrees, and
			// refusing closes the form. For example, link "0", not cached and not on the LAN,
			// reaches the question unless the document is initial.
			bool loadDocument = SmartClientSettings.Lan || m_document.IsInitialDocument;
			if (!loadDocument)
			{
				DialogResult answer = MessageBox.Show("Данный документ находится на сервере, загрузить документ с сервера для редактирования?\r\n",
					"Сообщение", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
				loadDocument = answer == System.Windows.Forms.DialogResult.Yes;
			}

			if (loadDocument)
			{
				// Unsubscribing first keeps AfterLoad attached once across repeated loads;
				// AfterLoad also detaches itself when it runs.
				m_document.Loaded -= this.AfterLoad;
				m_document.Loaded += this.AfterLoad;

				m_statusmanager.ShowProgress = true;
				m_document.LoadFromServerAsync();
				m_statusmanager.StartProgress("Загрузка документа с сервера.", true);
			}
			else
			{
				this.Close();
				return;
			}
		}

		private void AfterLoad(object sender, OperationResult loadResult)
		{
			m_document.Loaded -= this.AfterLoad;
			m_statusmanager.ShowProgress = false;

			// Only Error and Success are acted on; any other result just hides the progress and
			// leaves the form open.
			if (loadResult == OperationResult.Error)
			{
				MessageBox.Show("Не удалось загрузить документ.", "Ошибка.", MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.Close();
				return;
			}
			if (loadResult == OperationResult.Success)
			{
				LoadDocument();
			}
		}

		#region PostLoading
		private void LoadDocument()
		{
			if (m_document.Controls.DocumentGridsList.Count > 0)
			{
				// Relation handlers are set up only when the document has grids.
				m_document.Data.SetRelationHandlers();
			}

			// Calculations stay off while FillForm writes values, so filling does not trigger them
			// on partly loaded data.
			m_document.SetCalcState(false);

			m_document.FillForm();

			m_document.SetCalcState(true);

			m_document.Layout.Load();

			if (m_document.IsCached)
			{
				m_document.AddDocumentToList();
			}

			// Cleared last, so that any change events raised while filling and loading the layout
			// are not taken as user edits.
			m_askForSave = false;
		}
		#endregion
		#region Save
		/// <summary>
		/// Starts the save on a background worker. Save_Completed then either shows the error and
		/// keeps the form open with the flag unchanged, or clears the flag, passes the returned
		/// DataSet to the standard handler and closes.
		/// </summary>
		private void HandleSave()
		{
			m_statusmanager.ShowProgress = true;
			m_statusmanager.StartProgress("Выполнение операции", false);
			Utils.StartToWork(this.Save_DoWork, this.Save_Completed, null);
		}

		private void Save_DoWork(object sender, DoWorkEventArgs e)
		{
			e.Result = m_document.SaveExecutableDocument();
		}

		private void Save_Completed(object sender, RunWorkerCompletedEventArgs e)
		{
			m_statusmanager.ShowProgress = false;
			ServerResult result = e.Result as ServerResult;
			if (CommonUtils.ShowErrMsg(result, "Ошибка выполнения. "))
			{
				return;
			}
			m_askForSave = false;
			CommonUtils.StandardResultHandler((result as ServerQueryResult).Data as DataSet);
			this.Close();
		}
		#endregion

		/// <summary>
		/// Shared by the main toolbar and every tree context menu, so sender identifies which
		/// manager owns the clicked tool.
		/// </summary>
		private void utmEdit_ToolClick(object sender, ToolClickEventArgs e)
		{
			UltraToolbarsManager parent = sender as UltraToolbarsManager;
			if (parent == null || e == null || e.Tool == null || Misc.IsStringEmpty(e.Tool.Key))
			{
				MessageBox.Show("Ошибка вызова модуля.", "Ошибка.", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			if (parent.Tools[e.Tool.Key] == null)
			{
				ClientLogger.Error("Ошибка вызова модуля.Кнопка не найдена");
				MessageBox.Show("Ошибка вызова модуля.", "Ошибка.", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			if (m_basicButtons)
			{
				// Keys are compared in lower case, so saveButton and exitButton from
				// BuildBasicToolbar match here.
				switch (e.Tool.Key.ToLower())
				{
					case "savebutton":
						HandleSave();
						break;
					case "exitbutton":
						ExecutePlugin("SmartBudget.CloseDocument()");
						break;
					default:
						break;
				}
			}
			else
			{
				// In server-toolbar mode each tool's Tag holds the plugin call string; an empty
				// tag is logged and reported instead of being called.
				object tag = parent.Tools[e.Tool.Key].Tag;
				if (tag == null || tag.ToString().Trim() == String.Empty)
				{
					ClientLogger.Error("Ошибка вызова модуля.Не определен вызываемый плагин");
					MessageBox.Show("Ошибка вызова модуля.", "Ошибка.", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				ExecutePlugin(tag.ToString());
			}
		}

		/// <summary>
		/// Supplies the value for a named plugin argument: the connection string, this form, the
		/// call's own arguments, the document or the focused control. Unknown names resolve to
		/// null.
		/// </summary>
		private object ArgResolver(string arg, string pressedToolKey, string[] args)
		{
			switch (arg)
			{
				case "CONN_PARAMS":
					return SmartClientSettings.ConnectionString;
				case "FORM":
					return this;
				case "ARGS":
					return args;
				case "DOCUMENT":
					return m_document;
				case "CUR_CONTROL":
					return this.ActiveControl;
				default:
					return null;
			}
		}

		/// <summary>
		/// All plugin calls from this form pass through here, so they all share ArgResolver.
		/// </summary>
		private object ExecutePlugin(string pluginCallString)
		{
			return Utils.ExecutePlugin(pluginCallString, this.ArgResolver, "");
		}
		private void FormEdit_KeyPress(object sender, KeyPressEventArgs e)
		{
			// 27 is the Escape character. Because KeyPreview is on, it runs the close plugin even
			// when a child control has focus, and the key is marked handled.
			if (e.KeyChar == 27)
			{
				ExecutePlugin("SmartBudget.CloseDocument()");
				e.Handled = true;
			}
			// 4 is the character produced by Ctrl+D; it opens a non-modal view of the document's
			// data values.
			if (e.KeyChar == 4)
			{
				FormDebug debugForm = new FormDebug(m_document.Data.Values);
				debugForm.Show();
			}
		}
		#endregion

		/// <summary>
		/// Сохранить документ в локальную БД
		/// </summary>
		/// <returns>Успешно ли сохранилось</returns>
		public bool SaveToLocal()
		{
			// The prompt flag is cleared only on success, so a failed local save still asks on
			// close.
			if (Document.SaveToLocal(true))
			{
				m_askForSave = false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Открывает документ согласно схеме и ссылки на него
		/// </summary>
		/// <param name="docCode">Код схемы</param>
		/// <param name="link">Линк документа</param>
		public static void ShowDocument(string docCode, string link)
		{
			// Both arguments must be non-empty. If the schema or its loader cannot be prepared,
			// the call ends silently without showing anything.
			if (Misc.IsStringEmpty(docCode))
				throw new ArgumentNullException(
					"docCode", "Указан пустой код документа");
			if (Misc.IsStringEmpty(link))
				throw new ArgumentNullException(
				 "link", "Указан пустой линк документа");

			DocumentSchema schema = DocumentSchema.PrepareSchema(docCode);
			if (schema == null)
				return;

			ObjectManager schemaLoader = ObjectManager.PrepareManager(schema);
			if (schemaLoader == null)
				return;
			// The schema is loaded, with progress shown, before the document is built from it.
			schemaLoader.GetManagedWithProgress();

			Document doc = new Document(schema, link, null);
			// Opened as a dialog form with no document list; using disposes it when ShowDialog
			// returns.
			using (FormEdit formWork = new FormEdit(doc, true))
			{
				formWork.ShowDialog();
			}
		}
	}
}
