/*
 * Shows the rows of a dictionary in a grid and lets the user pick either one row or several rows
 * through a check column. After OK, callers read the picked field values, links and a display
 * string from the properties. Load builds the status bar and binds the data through ShowData. In
 * tabs mode it also draws an extra document on a second tab. It then loads any saved layout,
 * measures column widths and adds a filter row. ubOK_Click saves local records, runs
 * FillSelectedValues and builds the display string from the dictionary's SelectFormat entries.
 * Toolbar tools add, edit, copy and delete local rows in modal editors, refresh the data from the
 * server asynchronously and save the layout; m_checkedKey names the marker column for all of these
 * methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using VALSANO.Web.SmartBudget.Classes;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSBase;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using ColumnStyle = Infragistics.Win.UltraWinGrid.ColumnStyle;
using Infragistics.Win.UltraWinStatusBar;
using Infragistics.Win.UltraWinTabControl;
using Infragistics.Win.UltraWinToolbars;
using Infragistics.Win.Misc;
using Infragistics.Win.UltraWinEditors;
using Infragistics.Win.UltraWinToolTip;
 
namespace VALSANO.Web.SmartBudget.Forms
{
	public class FormDictionaryContent:BoundsStorableForm
	{	
		#region Объявления
		/// <summary>
		/// Semi-transparent background (alpha 130) for rows added locally; AddRecord and
		/// ultraGrid_InitializeRow both apply it.
		/// </summary>
		private readonly Color m_localRecordColor=Color.FromArgb(130,200,200,255);

		/// <summary>
		/// AdjustGridColumns matches this key against bound column keys ignoring case and then
		/// stores the column's own key text here; if no column matches, it inserts an unbound
		/// column under this key.
		/// </summary>
		private string m_checkedKey="CHECKED";
		/// <summary>
		/// Pixel widths measured by CountColumnsMax, keyed by column key; DriveColumns reads them
		/// when auto-fit is off.
		/// </summary>
		private Dictionary<string,int> m_columnWidths;
		/// <summary>
		/// Cap on how many characters of a cell count toward a column's sample text, so a
		/// 100-character value is measured as its first 60.
		/// </summary>
		private const int m_limitStrWidth=60;
		/// <summary>
		/// Map from field name to entered text for the extra tab. LoadCachedValues replaces it with
		/// the dictionary's CachedValue, and GetCustomValues writes into it.
		/// </summary>
		private StringDictionary m_cachedResult=new StringDictionary();
		private readonly Dictionary m_dictionary;
		/// <summary>
		/// CODE of the last row that ultraGrid_InitializeRow kept visible; a row whose CODE equals
		/// it is hidden.
		/// </summary>
		private string m_prevBkValue="";
		private string m_displayString="";
		private string m_returnLinks="";
		private string m_activeLink="";
		/// <summary>
		/// Set by ShowData from the schema; it picks the hierarchical data source and lets
		/// ultraGrid_InitializeLayout adjust every band.
		/// </summary>
		private bool m_treeViewMode;
		private System.ComponentModel.IContainer components;
		private UltraButton ubOK;

		private UltraToolbarsManager ultraToolbarsManager;
		private Panel FormDictionaryContent_Fill_Panel;
		private UltraToolbarsDockArea _FormDictionaryContent_Toolbars_Dock_Area_Left;
		private UltraToolbarsDockArea _FormDictionaryContent_Toolbars_Dock_Area_Right;
		private UltraToolbarsDockArea _FormDictionaryContent_Toolbars_Dock_Area_Top;
		private UltraToolbarsDockArea _FormDictionaryContent_Toolbars_Dock_Area_Bottom;
		private UltraStatusBar statusBar;
		private StatusBarManager m_statusmanager;
		private UltraTabControl tabsControl;
		private UltraTabSharedControlsPage ultraTabSharedControlsPage1;
		private UltraTabPageControl ultraTabPageControl1;
		private UltraGrid ultraGrid;
		private UltraTabPageControl ultraTabPageControl2;
		/// <summary>
		/// True when CallParams asks for the extra tab; set once in Load before ShowData.
		/// </summary>
		private bool m_tabsMode=false;
		private UltraButton cancelButton;
		private Panel userPanel;
		/// <summary>
		/// Document drawn on userPanel for the extra tab; it only exists in tabs mode.
		/// </summary>
		private Document m_additionBkDocument;
        private UltraToolTipManager ultraToolTipManager;
		private string[] m_values;
		private string[][] m_multiValues;
		#endregion

		#region Initialize Component
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Designer layout. ubOK has DialogResult None, so the form closes only through ubOK_Click.
		/// cancelButton returns Cancel and is the form's CancelButton. The tool keys set here are
		/// the ones that Load and ultraToolbarsManager_ToolClick look up, and status panel 0 shows
		/// the record count.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinGrid.UltraGridBand ultraGridBand1 = new Infragistics.Win.UltraWinGrid.UltraGridBand("", -1);
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance3 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance4 = new Infragistics.Win.Appearance();
            Infragistics.Win.Appearance appearance5 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.UltraToolbar ultraToolbar1 = new Infragistics.Win.UltraWinToolbars.UltraToolbar("utbmDictionary");
            Infragistics.Win.UltraWinToolbars.ButtonTool tool1 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btSelectAll");
            Infragistics.Win.UltraWinToolbars.ButtonTool tool2 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btUnSelectAll");
            Infragistics.Win.UltraWinToolbars.ButtonTool tool3 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btAdd");
            Infragistics.Win.UltraWinToolbars.ButtonTool tool4 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btEdit");
            Infragistics.Win.UltraWinToolbars.ButtonTool tool5 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btDelete");
            Infragistics.Win.UltraWinToolbars.ButtonTool tool6 = new Infragistics.Win.UltraWinToolbars.ButtonTool("copyTool");
            Infragistics.Win.UltraWinToolbars.ButtonTool tool7 = new Infragistics.Win.UltraWinToolbars.ButtonTool("refreshTool");
            Infragistics.Win.UltraWinToolbars.StateButtonTool tool8 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("resizeColumnsTool", "");
            Infragistics.Win.UltraWinToolbars.ButtonTool tool9 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btSaveGridSettings");
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool1 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btSaveGridSettings");
            Infragistics.Win.Appearance appearance6 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool2 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btSelectAll");
            Infragistics.Win.Appearance appearance7 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool3 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btUnSelectAll");
            Infragistics.Win.Appearance appearance8 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool4 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btAdd");
            Infragistics.Win.Appearance appearance9 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool5 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btDelete");
            Infragistics.Win.Appearance appearance10 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool6 = new Infragistics.Win.UltraWinToolbars.ButtonTool("btEdit");
            Infragistics.Win.Appearance appearance11 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool7 = new Infragistics.Win.UltraWinToolbars.ButtonTool("refreshTool");
            Infragistics.Win.Appearance appearance12 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.StateButtonTool buttonTool8 = new Infragistics.Win.UltraWinToolbars.StateButtonTool("resizeColumnsTool", "");
            Infragistics.Win.Appearance appearance13 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinToolbars.ButtonTool buttonTool9 = new Infragistics.Win.UltraWinToolbars.ButtonTool("copyTool");
            Infragistics.Win.Appearance appearance14 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinTabControl.UltraTab ultraTab1 = new Infragistics.Win.UltraWinTabControl.UltraTab();
            Infragistics.Win.UltraWinTabControl.UltraTab ultraTab2 = new Infragistics.Win.UltraWinTabControl.UltraTab();
            Infragistics.Win.UltraWinStatusBar.UltraStatusPanel ultraStatusPanel1 = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
            Infragistics.Win.UltraWinStatusBar.UltraStatusPanel ultraStatusPanel2 = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
            Infragistics.Win.UltraWinStatusBar.UltraStatusPanel ultraStatusPanel3 = new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormDictionaryContent));
            this.ultraTabPageControl1 = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
            this.ultraGrid = new Infragistics.Win.UltraWinGrid.UltraGrid();
            this.ultraTabPageControl2 = new Infragistics.Win.UltraWinTabControl.UltraTabPageControl();
            this.userPanel = new System.Windows.Forms.Panel();
            this.ubOK = new Infragistics.Win.Misc.UltraButton();
            this.ultraToolbarsManager = new Infragistics.Win.UltraWinToolbars.UltraToolbarsManager(this.components);
            this.FormDictionaryContent_Fill_Panel = new System.Windows.Forms.Panel();
            this.cancelButton = new Infragistics.Win.Misc.UltraButton();
            this.tabsControl = new Infragistics.Win.UltraWinTabControl.UltraTabControl();
            this.ultraTabSharedControlsPage1 = new Infragistics.Win.UltraWinTabControl.UltraTabSharedControlsPage();
            this.statusBar = new Infragistics.Win.UltraWinStatusBar.UltraStatusBar();
            this._FormDictionaryContent_Toolbars_Dock_Area_Left = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this._FormDictionaryContent_Toolbars_Dock_Area_Right = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this._FormDictionaryContent_Toolbars_Dock_Area_Top = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom = new Infragistics.Win.UltraWinToolbars.UltraToolbarsDockArea();
            this.ultraToolTipManager = new Infragistics.Win.UltraWinToolTip.UltraToolTipManager(this.components);
            this.ultraTabPageControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ultraGrid)).BeginInit();
            this.ultraTabPageControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ultraToolbarsManager)).BeginInit();
            this.FormDictionaryContent_Fill_Panel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tabsControl)).BeginInit();
            this.tabsControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // ultraTabPageControl1
            // 
            this.ultraTabPageControl1.Controls.Add(this.ultraGrid);
            this.ultraTabPageControl1.Location = new System.Drawing.Point(1, 23);
            this.ultraTabPageControl1.Name = "ultraTabPageControl1";
            this.ultraTabPageControl1.Size = new System.Drawing.Size(641, 294);
            // 
            // ultraGrid
            // 
            this.ultraGrid.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.ultraGrid.DisplayLayout.AddNewBox.ButtonStyle = Infragistics.Win.UIElementButtonStyle.VisualStudio2005Button;
            this.ultraGrid.DisplayLayout.AddNewBox.Prompt = "Добавить...";
            this.ultraGrid.DisplayLayout.AddNewBox.Style = Infragistics.Win.UltraWinGrid.AddNewBoxStyle.Compact;
            appearance1.BackColor = System.Drawing.Color.White;
            this.ultraGrid.DisplayLayout.Appearance = appearance1;
            ultraGridBand1.Override.AllowRowSummaries = Infragistics.Win.UltraWinGrid.AllowRowSummaries.True;
            this.ultraGrid.DisplayLayout.BandsSerializer.Add(ultraGridBand1);
            this.ultraGrid.DisplayLayout.MaxColScrollRegions = 1;
            this.ultraGrid.DisplayLayout.MaxRowScrollRegions = 1;
            this.ultraGrid.DisplayLayout.Override.AllowDelete = Infragistics.Win.DefaultableBoolean.False;
            this.ultraGrid.DisplayLayout.Override.AllowRowFiltering = Infragistics.Win.DefaultableBoolean.True;
            this.ultraGrid.DisplayLayout.Override.AllowRowSummaries = Infragistics.Win.UltraWinGrid.AllowRowSummaries.BasedOnDataType;
            this.ultraGrid.DisplayLayout.Override.AllowUpdate = Infragistics.Win.DefaultableBoolean.True;
            appearance2.BackColor = System.Drawing.Color.Transparent;
            this.ultraGrid.DisplayLayout.Override.CardAreaAppearance = appearance2;
            appearance3.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(168)))), ((int)(((byte)(167)))), ((int)(((byte)(191)))));
            appearance3.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(112)))), ((int)(((byte)(111)))), ((int)(((byte)(145)))));
            appearance3.BackGradientStyle = Infragistics.Win.GradientStyle.Vertical;
            appearance3.FontData.BoldAsString = "True";
            appearance3.FontData.Name = "Arial";
            appearance3.FontData.SizeInPoints = 10F;
            appearance3.ForeColor = System.Drawing.Color.White;
            appearance3.ThemedElementAlpha = Infragistics.Win.Alpha.Opaque;
            this.ultraGrid.DisplayLayout.Override.HeaderAppearance = appearance3;
            this.ultraGrid.DisplayLayout.Override.HeaderClickAction = Infragistics.Win.UltraWinGrid.HeaderClickAction.SortMulti;
            appearance4.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(168)))), ((int)(((byte)(167)))), ((int)(((byte)(191)))));
            appearance4.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(112)))), ((int)(((byte)(111)))), ((int)(((byte)(145)))));
            appearance4.BackGradientStyle = Infragistics.Win.GradientStyle.Vertical;
            this.ultraGrid.DisplayLayout.Override.RowSelectorAppearance = appearance4;
            this.ultraGrid.DisplayLayout.Override.RowSelectors = Infragistics.Win.DefaultableBoolean.True;
            appearance5.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(251)))), ((int)(((byte)(230)))), ((int)(((byte)(148)))));
            appearance5.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(238)))), ((int)(((byte)(149)))), ((int)(((byte)(21)))));
            appearance5.BackGradientStyle = Infragistics.Win.GradientStyle.Vertical;
            this.ultraGrid.DisplayLayout.Override.SelectedRowAppearance = appearance5;
            this.ultraGrid.DisplayLayout.Override.SelectTypeRow = Infragistics.Win.UltraWinGrid.SelectType.Single;
            this.ultraGrid.DisplayLayout.Override.SummaryDisplayArea = Infragistics.Win.UltraWinGrid.SummaryDisplayAreas.None;
            this.ultraGrid.DisplayLayout.ScrollBounds = Infragistics.Win.UltraWinGrid.ScrollBounds.ScrollToFill;
            this.ultraGrid.DisplayLayout.ScrollStyle = Infragistics.Win.UltraWinGrid.ScrollStyle.Immediate;
            this.ultraGrid.DisplayLayout.UseFixedHeaders = true;
            this.ultraGrid.DisplayLayout.ViewStyleBand = Infragistics.Win.UltraWinGrid.ViewStyleBand.OutlookGroupBy;
            this.ultraGrid.Location = new System.Drawing.Point(7, 3);
            this.ultraGrid.Name = "ultraGrid";
            this.ultraGrid.Size = new System.Drawing.Size(630, 288);
            this.ultraGrid.TabIndex = 2;
            this.ultraGrid.InitializeRow += new Infragistics.Win.UltraWinGrid.InitializeRowEventHandler(this.ultraGrid_InitializeRow);
            this.ultraGrid.InitializeLayout += new Infragistics.Win.UltraWinGrid.InitializeLayoutEventHandler(this.ultraGrid_InitializeLayout);
            this.ultraGrid.DoubleClickRow += new Infragistics.Win.UltraWinGrid.DoubleClickRowEventHandler(this.ultraGrid_DoubleClickRow);
            // 
            // ultraTabPageControl2
            // 
            this.ultraTabPageControl2.Controls.Add(this.userPanel);
            this.ultraTabPageControl2.Location = new System.Drawing.Point(-10000, -10000);
            this.ultraTabPageControl2.Name = "ultraTabPageControl2";
            this.ultraTabPageControl2.Size = new System.Drawing.Size(641, 294);
            // 
            // userPanel
            // 
            this.userPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.userPanel.BackColor = System.Drawing.Color.White;
            this.userPanel.ForeColor = System.Drawing.SystemColors.ControlText;
            this.userPanel.Location = new System.Drawing.Point(4, 22);
            this.userPanel.Name = "userPanel";
            this.userPanel.Size = new System.Drawing.Size(633, 269);
            this.userPanel.TabIndex = 0;
            // 
            // ubOK
            // 
            this.ubOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ubOK.ButtonStyle = Infragistics.Win.UIElementButtonStyle.VisualStudio2005Button;
            this.ubOK.DialogResult = System.Windows.Forms.DialogResult.None;
            this.ubOK.Location = new System.Drawing.Point(493, 329);
            this.ubOK.Name = "ubOK";
            this.ubOK.Size = new System.Drawing.Size(75, 23);
            this.ubOK.TabIndex = 12;
            this.ubOK.Text = "&OK";
            this.ubOK.Click += new System.EventHandler(this.ubOK_Click);
            // 
            // ultraToolbarsManager
            // 
            this.ultraToolbarsManager.DesignerFlags = 1;
            this.ultraToolbarsManager.DockWithinContainer = this;
            this.ultraToolbarsManager.LockToolbars = true;
            this.ultraToolbarsManager.RuntimeCustomizationOptions = Infragistics.Win.UltraWinToolbars.RuntimeCustomizationOptions.None;
            this.ultraToolbarsManager.ShowFullMenusDelay = 500;
            this.ultraToolbarsManager.ShowQuickCustomizeButton = false;
            ultraToolbar1.DockedColumn = 0;
            ultraToolbar1.DockedRow = 0;
            ultraToolbar1.Text = "utbmDictionary";
            tool1.InstanceProps.IsFirstInGroup = true;
            tool3.InstanceProps.IsFirstInGroup = true;
            tool7.InstanceProps.IsFirstInGroup = true;
            tool9.InstanceProps.IsFirstInGroup = true;
            ultraToolbar1.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            tool1,
            tool2,
            tool3,
            tool4,
            tool5,
            tool6,
            tool7,
            tool8,
            tool9});
            this.ultraToolbarsManager.Toolbars.AddRange(new Infragistics.Win.UltraWinToolbars.UltraToolbar[] {
            ultraToolbar1});
            this.ultraToolbarsManager.ToolbarSettings.AllowCustomize = Infragistics.Win.DefaultableBoolean.False;
            this.ultraToolbarsManager.ToolbarSettings.AllowDockBottom = Infragistics.Win.DefaultableBoolean.False;
            this.ultraToolbarsManager.ToolbarSettings.AllowDockLeft = Infragistics.Win.DefaultableBoolean.False;
            this.ultraToolbarsManager.ToolbarSettings.AllowDockRight = Infragistics.Win.DefaultableBoolean.False;
            this.ultraToolbarsManager.ToolbarSettings.AllowDockTop = Infragistics.Win.DefaultableBoolean.False;
            this.ultraToolbarsManager.ToolbarSettings.AllowFloating = Infragistics.Win.DefaultableBoolean.False;
            this.ultraToolbarsManager.ToolbarSettings.AllowHiding = Infragistics.Win.DefaultableBoolean.False;
            appearance6.Image = ((object)(resources.GetObject("appearance6.Image")));
            buttonTool1.SharedProps.AppearancesSmall.Appearance = appearance6;
            buttonTool1.SharedProps.Caption = "Сохранить настройки списка";
            buttonTool1.SharedProps.CustomizerCaption = "Сохранить настройки списка";
            appearance7.Image = ((object)(resources.GetObject("appearance7.Image")));
            buttonTool2.SharedProps.AppearancesSmall.Appearance = appearance7;
            buttonTool2.SharedProps.Caption = "Выделить все";
            buttonTool2.SharedProps.Enabled = false;
            appearance8.Image = ((object)(resources.GetObject("appearance8.Image")));
            buttonTool3.SharedProps.AppearancesSmall.Appearance = appearance8;
            buttonTool3.SharedProps.Caption = "Снять выделение";
            buttonTool3.SharedProps.Enabled = false;
            appearance9.Image = ((object)(resources.GetObject("appearance9.Image")));
            buttonTool4.SharedProps.AppearancesSmall.Appearance = appearance9;
            buttonTool4.SharedProps.Caption = "Добавить";
            buttonTool4.SharedProps.Enabled = false;
            appearance10.Image = ((object)(resources.GetObject("appearance10.Image")));
            buttonTool5.SharedProps.AppearancesSmall.Appearance = appearance10;
            buttonTool5.SharedProps.Caption = "Удалить";
            buttonTool5.SharedProps.Enabled = false;
            appearance11.Image = ((object)(resources.GetObject("appearance11.Image")));
            buttonTool6.SharedProps.AppearancesSmall.Appearance = appearance11;
            buttonTool6.SharedProps.Caption = "Редактировать";
            buttonTool6.SharedProps.Enabled = false;
            appearance12.Image = global::KSCore.Properties.Resources.refresh;
            buttonTool7.SharedProps.AppearancesSmall.Appearance = appearance12;
            buttonTool7.SharedProps.Caption = "Обновить с сервера";
            appearance13.Image = global::KSCore.Properties.Resources.Grid_Column;
            buttonTool8.SharedProps.AppearancesSmall.Appearance = appearance13;
            buttonTool8.SharedProps.Caption = "Подгонять размеры колонок";
            appearance14.Image = global::KSCore.Properties.Resources.copy;
            buttonTool9.SharedProps.AppearancesSmall.Appearance = appearance14;
            this.ultraToolbarsManager.Tools.AddRange(new Infragistics.Win.UltraWinToolbars.ToolBase[] {
            buttonTool1,
            buttonTool2,
            buttonTool3,
            buttonTool4,
            buttonTool5,
            buttonTool6,
            buttonTool7,
            buttonTool8,
            buttonTool9});
            this.ultraToolbarsManager.ToolClick += new Infragistics.Win.UltraWinToolbars.ToolClickEventHandler(this.ultraToolbarsManager_ToolClick);
            // 
            // FormDictionaryContent_Fill_Panel
            // 
            this.FormDictionaryContent_Fill_Panel.Controls.Add(this.cancelButton);
            this.FormDictionaryContent_Fill_Panel.Controls.Add(this.tabsControl);
            this.FormDictionaryContent_Fill_Panel.Controls.Add(this.statusBar);
            this.FormDictionaryContent_Fill_Panel.Controls.Add(this.ubOK);
            this.FormDictionaryContent_Fill_Panel.Cursor = System.Windows.Forms.Cursors.Default;
            this.FormDictionaryContent_Fill_Panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FormDictionaryContent_Fill_Panel.Location = new System.Drawing.Point(0, 23);
            this.FormDictionaryContent_Fill_Panel.Name = "FormDictionaryContent_Fill_Panel";
            this.FormDictionaryContent_Fill_Panel.Size = new System.Drawing.Size(657, 381);
            this.FormDictionaryContent_Fill_Panel.TabIndex = 0;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.ButtonStyle = Infragistics.Win.UIElementButtonStyle.VisualStudio2005Button;
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(574, 329);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 13;
            this.cancelButton.Text = "О&тмена";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // tabsControl
            // 
            this.tabsControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabsControl.Controls.Add(this.ultraTabSharedControlsPage1);
            this.tabsControl.Controls.Add(this.ultraTabPageControl1);
            this.tabsControl.Controls.Add(this.ultraTabPageControl2);
            this.tabsControl.Location = new System.Drawing.Point(7, 3);
            this.tabsControl.Name = "tabsControl";
            this.tabsControl.SharedControlsPage = this.ultraTabSharedControlsPage1;
            this.tabsControl.Size = new System.Drawing.Size(645, 320);
            this.tabsControl.TabIndex = 10;
            ultraTab1.TabPage = this.ultraTabPageControl1;
            ultraTab1.Text = "Бюджетная классификация";
            ultraTab2.TabPage = this.ultraTabPageControl2;
            ultraTab2.Text = "Дополнительно";
            this.tabsControl.Tabs.AddRange(new Infragistics.Win.UltraWinTabControl.UltraTab[] {
            ultraTab1,
            ultraTab2});
            this.tabsControl.ActiveTabChanged += new Infragistics.Win.UltraWinTabControl.ActiveTabChangedEventHandler(this.tabsControl_ActiveTabChanged);
            // 
            // ultraTabSharedControlsPage1
            // 
            this.ultraTabSharedControlsPage1.Location = new System.Drawing.Point(-10000, -10000);
            this.ultraTabSharedControlsPage1.Name = "ultraTabSharedControlsPage1";
            this.ultraTabSharedControlsPage1.Size = new System.Drawing.Size(641, 294);
            // 
            // statusBar
            // 
            this.statusBar.Location = new System.Drawing.Point(0, 358);
            this.statusBar.Name = "statusBar";
            ultraStatusPanel1.Key = "status";
            ultraStatusPanel1.SizingMode = Infragistics.Win.UltraWinStatusBar.PanelSizingMode.Spring;
            ultraStatusPanel1.WrapText = Infragistics.Win.DefaultableBoolean.False;
            ultraStatusPanel2.Key = "progress";
            ultraStatusPanel2.ProgressBarInfo.Label = "Кэширование";
            ultraStatusPanel2.ProgressBarInfo.Maximum = 500;
            ultraStatusPanel2.ProgressBarInfo.SegmentWidth = 1;
            ultraStatusPanel2.ProgressBarInfo.Value = 50;
            ultraStatusPanel2.Style = Infragistics.Win.UltraWinStatusBar.PanelStyle.ProgressBar;
            ultraStatusPanel2.Width = 300;
            ultraStatusPanel3.Key = "period";
            ultraStatusPanel3.SizingMode = Infragistics.Win.UltraWinStatusBar.PanelSizingMode.Spring;
            ultraStatusPanel3.ToolTipText = "Расчетный период";
            ultraStatusPanel3.WrapText = Infragistics.Win.DefaultableBoolean.False;
            this.statusBar.Panels.AddRange(new Infragistics.Win.UltraWinStatusBar.UltraStatusPanel[] {
            ultraStatusPanel1,
            ultraStatusPanel2,
            ultraStatusPanel3});
            this.statusBar.Size = new System.Drawing.Size(657, 23);
            this.statusBar.TabIndex = 9;
            this.statusBar.ViewStyle = Infragistics.Win.UltraWinStatusBar.ViewStyle.Office2003;
            // 
            // _FormDictionaryContent_Toolbars_Dock_Area_Left
            // 
            this._FormDictionaryContent_Toolbars_Dock_Area_Left.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._FormDictionaryContent_Toolbars_Dock_Area_Left.BackColor = System.Drawing.SystemColors.Control;
            this._FormDictionaryContent_Toolbars_Dock_Area_Left.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Left;
            this._FormDictionaryContent_Toolbars_Dock_Area_Left.ForeColor = System.Drawing.SystemColors.ControlText;
            this._FormDictionaryContent_Toolbars_Dock_Area_Left.Location = new System.Drawing.Point(0, 23);
            this._FormDictionaryContent_Toolbars_Dock_Area_Left.Name = "_FormDictionaryContent_Toolbars_Dock_Area_Left";
            this._FormDictionaryContent_Toolbars_Dock_Area_Left.Size = new System.Drawing.Size(0, 381);
            this._FormDictionaryContent_Toolbars_Dock_Area_Left.ToolbarsManager = this.ultraToolbarsManager;
            // 
            // _FormDictionaryContent_Toolbars_Dock_Area_Right
            // 
            this._FormDictionaryContent_Toolbars_Dock_Area_Right.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._FormDictionaryContent_Toolbars_Dock_Area_Right.BackColor = System.Drawing.SystemColors.Control;
            this._FormDictionaryContent_Toolbars_Dock_Area_Right.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Right;
            this._FormDictionaryContent_Toolbars_Dock_Area_Right.ForeColor = System.Drawing.SystemColors.ControlText;
            this._FormDictionaryContent_Toolbars_Dock_Area_Right.Location = new System.Drawing.Point(657, 23);
            this._FormDictionaryContent_Toolbars_Dock_Area_Right.Name = "_FormDictionaryContent_Toolbars_Dock_Area_Right";
            this._FormDictionaryContent_Toolbars_Dock_Area_Right.Size = new System.Drawing.Size(0, 381);
            this._FormDictionaryContent_Toolbars_Dock_Area_Right.ToolbarsManager = this.ultraToolbarsManager;
            // 
            // _FormDictionaryContent_Toolbars_Dock_Area_Top
            // 
            this._FormDictionaryContent_Toolbars_Dock_Area_Top.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._FormDictionaryContent_Toolbars_Dock_Area_Top.BackColor = System.Drawing.SystemColors.Control;
            this._FormDictionaryContent_Toolbars_Dock_Area_Top.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Top;
            this._FormDictionaryContent_Toolbars_Dock_Area_Top.ForeColor = System.Drawing.SystemColors.ControlText;
            this._FormDictionaryContent_Toolbars_Dock_Area_Top.Location = new System.Drawing.Point(0, 0);
            this._FormDictionaryContent_Toolbars_Dock_Area_Top.Name = "_FormDictionaryContent_Toolbars_Dock_Area_Top";
            this._FormDictionaryContent_Toolbars_Dock_Area_Top.Size = new System.Drawing.Size(657, 23);
            this._FormDictionaryContent_Toolbars_Dock_Area_Top.ToolbarsManager = this.ultraToolbarsManager;
            // 
            // _FormDictionaryContent_Toolbars_Dock_Area_Bottom
            // 
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom.BackColor = System.Drawing.SystemColors.Control;
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom.DockedPosition = Infragistics.Win.UltraWinToolbars.DockedPosition.Bottom;
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom.ForeColor = System.Drawing.SystemColors.ControlText;
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom.Location = new System.Drawing.Point(0, 404);
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom.Name = "_FormDictionaryContent_Toolbars_Dock_Area_Bottom";
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom.Size = new System.Drawing.Size(657, 0);
            this._FormDictionaryContent_Toolbars_Dock_Area_Bottom.ToolbarsManager = this.ultraToolbarsManager;
            // 
            // ultraToolTipManager
            // 
            this.ultraToolTipManager.AutoPopDelay = 15000;
            this.ultraToolTipManager.ContainingControl = this;
            this.ultraToolTipManager.ToolTipImage = Infragistics.Win.ToolTipImage.Info;
            this.ultraToolTipManager.ToolTipTitle = "Информация";
            // 
            // FormDictionaryContent
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(657, 404);
            this.Controls.Add(this.FormDictionaryContent_Fill_Panel);
            this.Controls.Add(this._FormDictionaryContent_Toolbars_Dock_Area_Left);
            this.Controls.Add(this._FormDictionaryContent_Toolbars_Dock_Area_Right);
            this.Controls.Add(this._FormDictionaryContent_Toolbars_Dock_Area_Top);
            this.Controls.Add(this._FormDictionaryContent_Toolbars_Dock_Area_Bottom);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(665, 400);
            this.Name = "FormDictionaryContent";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormDictionaryContent_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormDictionaryContent_KeyDown);
            this.Load += new System.EventHandler(this.FormDictionaryContent_Load);
            this.ultraTabPageControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ultraGrid)).EndInit();
            this.ultraTabPageControl2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.ultraToolbarsManager)).EndInit();
            this.FormDictionaryContent_Fill_Panel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.tabsControl)).EndInit();
            this.tabsControl.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		#region  Свойства
		// Если в справочнике допусимо множественный выбор, 
		//то значения которые ввел пользователь (если это поле отображаемое) 
		//инициации дополнительного условия отбора
		public string[] Values
		{
			// Values of the first checked row, the active row or the extra-tab fields, in
			// GetFields order; cancelButton_Click resets it to null.
			get{return m_values;}
		}

		/// <summary>
		/// One value array per checked row, with parents before their children, or a single array
		/// holding Values.
		/// </summary>
		public string[][]  MultiValues
		{
			get { return m_multiValues; }
		}

		/// <summary>
		/// Text built in ubOK_Click from the SelectFormat entries.
		/// </summary>
		public string DisplayString { get { return m_displayString; } }
		/// <summary>
		/// Comma-joined CloseCode values of the checked rows; empty when nothing is checked or the
		/// extra tab was used.
		/// </summary>
		public string ReturnLinks { get { return m_returnLinks; } }
		/// <summary>
		/// CloseCode text of the active row, filled only when no row is checked.
		/// </summary>
		public string ActiveLink { get { return m_activeLink; } }
		#endregion

		#region Конструкторы
		/// <summary>
		/// Обязательно инициализированный справочник
		/// </summary>
		/// <param name="dictionary"></param>
		public FormDictionaryContent(Dictionary dictionary)
		{
			// Logs before throwing, so a null dictionary is recorded even if the caller swallows
			// the exception.
			if(dictionary==null)
			{
				ClientLogger.Error("Не инициализирован справочник переданный в форму");
				throw new ArgumentNullException("dictionary","В форму справочника передан не инициализированный Dictionary");
			}

			//
			// Required for Windows Form Designer support
			//
			m_dictionary=dictionary;
			// m_dictionary is assigned first, because LoadBounds uses its DictionaryCode as the
			// key for the stored form bounds.
			InitializeComponent();
			LoadBounds(m_dictionary.DictionaryCode);
		}

		/// <summary>
		/// Конструктор по умолчанию
		/// </summary>
		public FormDictionaryContent()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// This constructor never assigns the readonly m_dictionary, so it is null here and
			// LoadBounds() without a code runs.
			if(m_dictionary!=null) LoadBounds(m_dictionary.DictionaryCode);
			else LoadBounds();

		}
		#endregion

				
		#region Обработка событий от контролов
		private void FormDictionaryContent_Load(object sender, EventArgs e)
		{
			// The status manager is made first, as the refresh from the server needs it. With no
			// dictionary or no data, the rest of Load is skipped: no layout and no filter row.
            m_statusmanager = new StatusBarManager(statusBar, null);
			m_statusmanager.SetStatusBarInfo(statusBar,true,false);
			if(m_dictionary==null||m_dictionary.Status==DictionaryStatus.NotInitialized) 
				return;
			GridUtilities.LocalizeUltraGridStrings();

			// Tabs mode must be known before ShowData, which sorts by CODE only in that mode.
			m_tabsMode=m_dictionary.CallParams!=null&&m_dictionary.CallParams.ShowAdditionalTab;

			// ShowData runs before the tab choice below, because that choice counts the grid rows
			// it binds.
			ShowData();
            // Subscribed after binding, so the status bar count follows every filter change from
            // now on.
            ultraGrid.AfterRowFilterChanged += VisibleRowCountChanged;
			if(m_tabsMode)
			{
				m_additionBkDocument=new Document(m_dictionary.Schema,"-1",null);
				m_additionBkDocument.Draw(userPanel,ultraToolTipManager,false);
				// When no table is named "bkw", the table at index 1 is renamed to that name.
				if(!m_additionBkDocument.Data.Values.Tables.Contains("bkw")) 
					m_additionBkDocument.Data.Values.Tables[1].TableName="bkw";
			
				// The grid tab opens when there are several rows, or exactly one row and nothing
				// cached; otherwise the extra tab opens. For example, one row with a cached value
				// opens the extra tab.
				if(ultraGrid.Rows.Count>1||(ultraGrid.Rows.Count==1&&m_dictionary.CachedValue==null ))
				{
					tabsControl.Tabs[0].Active=true;
					tabsControl.Tabs[0].Selected=true;
				}
				else
				{
                    tabsControl.Tabs[1].Active=true;
					tabsControl.Tabs[1].Selected=true;
				}
				// Cached field values are pushed into the extra-tab controls only when that tab
				// ends up active.
				if(tabsControl.Tabs[1].Active)
				{
					LoadCachedValues();
				}
			}
			else
			{
				// Without tabs, the grid is moved onto the fill panel and given the hidden tab
				// control's bounds.
				FormDictionaryContent_Fill_Panel.Controls.Add(ultraGrid);
				tabsControl.Visible=false;
				ultraGrid.Location=tabsControl.Location;
				ultraGrid.Size=tabsControl.Size;
			}
			// Layout file "<LayoutPath(DictionaryCode)>\<SaveCode>_grid#dict.xml"; the
			// btSaveGridSettings tool writes to the same path.
			string layFile=String.Format("{0}\\{1}",Mapper.LayoutPath(m_dictionary.DictionaryCode),
				String.Format("{0}_grid#dict.xml",m_dictionary.SaveCode));
            if (File.Exists(layFile)) ultraGrid.DisplayLayout.LoadFromXml(layFile);
			StateButtonTool resizeColumns=ultraToolbarsManager.Tools["resizeColumnsTool"] as StateButtonTool;
			// The toggle shows whether the loaded layout uses auto-fit.
			resizeColumns.Checked=ultraGrid.DisplayLayout.AutoFitStyle==AutoFitStyle.ResizeAllColumns;

			// Edit tools depend on local dictionary support, and select tools depend on marker
			// support.
			SetEditButtonsEnabled(m_dictionary.LocalDictionarySupported);
			ultraToolbarsManager.Toolbars[0].Tools["btSelectAll"].SharedProps.Enabled=m_dictionary.MarkerEnabled;
			ultraToolbarsManager.Toolbars[0].Tools["btUnSelectAll"].SharedProps.Enabled=m_dictionary.MarkerEnabled;

            // Widths must be measured before DriveColumns(false) applies them; when auto-fit is
            // checked, the second call then switches the grid to auto-fit.
            CountColumnsMax();
            
			DriveColumns(false);
			if(resizeColumns.Checked) DriveColumns(true);
			// These filter settings come after LoadFromXml, so they override any filter settings
			// in a saved layout.
			ultraGrid.DisplayLayout.Override.AllowRowFiltering=DefaultableBoolean.True;
			ultraGrid.DisplayLayout.Override.FilterUIType=FilterUIType.FilterRow;
			ultraGrid.DisplayLayout.Override.FilterEvaluationTrigger=FilterEvaluationTrigger.OnCellValueChange;
			ultraGrid.DisplayLayout.Override.FilterOperatorDefaultValue=FilterOperatorDefaultValue.Contains;
			ultraGrid.DisplayLayout.Override.FilterClearButtonLocation=FilterClearButtonLocation.RowAndCell;
			ultraGrid.UpdateData();

			// Sorts by the "checked" column in descending order.
			if(m_dictionary.MarkerEnabled)
				ultraGrid.DisplayLayout.Bands[0].SortedColumns.Add("checked",true);

		}

		/// <summary>
		/// Copies the cached map into the extra-tab controls: a FieldData key sets Text and a
		/// FieldKey key sets Value, and each is validated. Because m_cachedResult now refers to the
		/// dictionary's own map, GetCustomValues later updates that same object. It does nothing
		/// when there is no cache, and logs and stops when the document has fewer than two tables.
		/// </summary>
		private void LoadCachedValues()
		{
			if(m_dictionary.CachedValue==null) return;
			if(m_additionBkDocument.Data.Values.Tables.Count<2)
			{
				ClientLogger.Error("Отсутствует таблица 1");
				return;
			}
			m_cachedResult=m_dictionary.CachedValue;
			foreach(ControlTemplate ct in m_additionBkDocument.Controls)
			{
				if(m_cachedResult.ContainsKey(ct.FieldData))
				{
					ct.Text=m_cachedResult[ct.FieldData];
					ct.Validate(false);
				}
				if(m_cachedResult.ContainsKey(ct.FieldKey))
				{
					ct.Value=m_cachedResult[ct.FieldKey];
					ct.Validate(false);
				}
			}
		}

        /// <summary>
        /// Estimates a width for each visible column. It starts from the header caption, replaces
        /// it with any longer cell text from a top-level row (capped at 60 characters) and measures
        /// the winner with the grid font. For example, header "Код" with cells "12" and "123456"
        /// measures "123456". Length is compared in characters, not pixels.
        /// </summary>
        private void CountColumnsMax()
        {
            try
            {
                Dictionary<string, string> columns = new Dictionary<string, string>();
                foreach (UltraGridColumn column in ultraGrid.DisplayLayout.Bands[0].Columns)
                    if (!column.Hidden)
                        columns.Add(column.Key, column.Header.Caption);

                foreach (UltraGridRow row in ultraGrid.Rows)
                    foreach (UltraGridColumn column in ultraGrid.DisplayLayout.Bands[0].Columns)
                        if ((!column.Hidden) && (row.Cells[column].Text != null))
                        {
                            int len = row.Cells[column].Text.Length;
                            if (len > m_limitStrWidth) len = m_limitStrWidth;
                            if (len > columns[column.Key].Length)
                                columns[column.Key]
                                    = row.Cells[column].Text.Substring(0, len);
                        }

                m_columnWidths = new Dictionary<string, int>();
                Graphics graphics = ultraGrid.DisplayLayout.GetCachedGraphics();
                // With no cached graphics, or after an exception, the map stays empty and
                // DriveColumns gives every visible column width 20.
                if (graphics == null) return;
                foreach (KeyValuePair<string, string> column in columns)
                {
                    SizeF size = graphics.MeasureString(column.Value, ultraGrid.Font);
                    m_columnWidths.Add(column.Key, (int)size.Width);
                }
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка подсчетов максимумов колонок", ex);
                m_columnWidths = new Dictionary<string, int>();
            }
        }

		/// <summary>
		/// Add, Delete, Edit and Copy are switched together; UpdateFromServer turns them off and
		/// UpdateCompleted turns them back on.
		/// </summary>
		private void SetEditButtonsEnabled(bool state)
		{
			ultraToolbarsManager.Toolbars[0].Tools["btAdd"].SharedProps.Enabled=state; 
			ultraToolbarsManager.Toolbars[0].Tools["btDelete"].SharedProps.Enabled=state; 
			ultraToolbarsManager.Toolbars[0].Tools["btEdit"].SharedProps.Enabled=state; 
			ultraToolbarsManager.Toolbars[0].Tools["copyTool"].SharedProps.Enabled=state;
		}

		/// <summary>
		/// Отображает данные из справочника
		/// </summary>
		private void ShowData()
		{
			// ShowData runs again after a successful server refresh, so it also resets checks and
			// selection.
			if(m_dictionary==null) return;
			m_treeViewMode=HierarchicalDictionary.IsTreeView(m_dictionary.Schema);
			if(!m_treeViewMode) 
			{
				// Sorting by CODE places rows with equal codes next to each other, which is what
				// the previous-code check in ultraGrid_InitializeRow compares.
				if(m_tabsMode) m_dictionary.BindableView.Sort="CODE ASC";
				ultraGrid.DataSource=m_dictionary.BindableView;
				AdjustGridColumns(ultraGrid.DisplayLayout.Bands[0]);
				if(m_dictionary.BindableView.Table.Columns.IndexOf(m_checkedKey)>=0)
					m_dictionary.BindableView.Table.Columns[m_checkedKey].ReadOnly=false;
				
				// The marker column exists by this point, because AdjustGridColumns inserts it
				// when the data has none.
				ultraGrid.DisplayLayout.Bands[0].Columns[m_checkedKey].SortIndicator=SortIndicator.Ascending;
			}
			else
				ultraGrid.DataSource=HierarchicalDictionary.PrepareHierarchicalDataset(m_dictionary.BindableView.Table);

			Text=String.Format("Справочник [{0}] ({1})",m_dictionary.Schema.ObjectProperties.Name,m_dictionary.Schema.ObjectProperties.Code);
			if(m_dictionary.SelectedLinks!=null&&m_dictionary.SelectedLinks.Length>0)
			{
				// The links are cloned so that the sort below does not reorder the dictionary's
				// own array.
				string[] links= m_dictionary.SelectedLinks.Clone() as string[];
				
				if(m_dictionary.MarkerEnabled)
				{
					// The sorted copy allows BinarySearch. Each row is checked when its trimmed
					// CloseCode value is among the links, and child bands go through the helper.
					Array.Sort(links);
					foreach(UltraGridRow row in ultraGrid.Rows)
					{
						string closeCode=m_dictionary.Schema.CloseCode;
						string value=row.Cells[closeCode].Value.ToString();						
						row.Cells[m_checkedKey].Value=(Array.BinarySearch(links,value.Trim())>=0);
						if(row.HasChild())
						{
							for(int i=0;i<row.ChildBands.Count;i++)
								HierarchicalDictionary.SelectChecks(row.ChildBands[i].Rows,
									closeCode,m_checkedKey,links);
						}
					}
				}
				else
				{
					// In single mode, only the first link is used, as a case-insensitive substring
					// of any cell. For example, link "01" also matches a cell "1010". The first
					// matching row is selected and made active, and the search stops.
					string link=links[0].ToLower();
					foreach(UltraGridRow row in ultraGrid.Rows)
					{
						bool found=false;
						foreach(UltraGridCell cell in row.Cells)
						{
							// Hidden check-box columns are skipped, so the marker value is never
							// matched.
							if((cell.Column.Hidden==true)&&(cell.Column.Style==ColumnStyle.CheckBox))
								continue;
							if((cell.Value!=null) && ((cell.Value.ToString().ToLower()).IndexOf(link)>=0))
							{
								row.Selected=true;
								ultraGrid.ActiveRow=row;
								found=true;
								break;
							}
						}
						if(found) break;
					}
				}
            }
			else
			{
				// Without links, every writable check is cleared; in single mode, each row not yet
				// selected that has a cell whose text equals PreselectedValue exactly is activated
				// and selected.
				foreach(UltraGridRow row in ultraGrid.Rows)
				{
					
					if(!row.Cells[m_checkedKey].Column.IsReadOnly) 
						row.Cells[m_checkedKey].Value=false;
					if(row.HasChild())
					{
						for(int i=0;i<row.ChildBands.Count;i++)
							HierarchicalDictionary.SelectAllChild(row.ChildBands[i].Rows,m_checkedKey,false);
					}
					if(!m_dictionary.MarkerEnabled)
					{
						if(!row.Selected&&!Misc.IsStringEmpty(m_dictionary.PreselectedValue))
						{
							foreach(UltraGridCell cell in row.Cells)
							{
								if(cell.Text==m_dictionary.PreselectedValue)
								{
									row.Activate();
									row.Selected=true;
									break;
								}
							}
						}
					
					}
				}
			}
			UpdateRecordsCount();

		}

		/// <summary>
		/// Отображает колонки известные для заданного в грид
		/// </summary>
		private void AdjustGridColumns(UltraGridBand curBand)
		{
			// Sets up every column in the band. Clicking a column selects the row, except on the
			// marker column, which becomes an editable 20-pixel check box captioned "M". DateTime
			// cells can only be activated, not edited. Columns without a schema title are hidden.
			// The insert and hide steps below always work on band 0, whatever band is passed.
			string caption;
			//Видимость и описание
			foreach (UltraGridColumn column in curBand.Columns)
			{
				caption=GetColumnCaption(column.Key);
				column.CellClickAction=CellClickAction.RowSelect;
                if (column.Key.Trim().ToUpper() == m_checkedKey)
                {
                    m_checkedKey = column.Key.Trim();
                    column.Style = ColumnStyle.CheckBox;
                    column.Width = 20;
                    column.CellClickAction = CellClickAction.Edit;
                    column.Header.Caption = "M";
                    continue;
                }
				if(column.DataType==typeof(DateTime))
					column.CellActivation=Activation.ActivateOnly;
				if(caption==string.Empty)
					column.Hidden=true;
				else column.Header.Caption=caption;
			}
			if(ultraGrid.DisplayLayout.Bands[0].Columns.IndexOf(m_checkedKey)<0)
			{
				ultraGrid.DisplayLayout.Bands[0].Columns.Insert(0,m_checkedKey).Header.Caption="M";
				ultraGrid.DisplayLayout.Bands[0].Columns[m_checkedKey].Style=ColumnStyle.CheckBox;
				ultraGrid.DisplayLayout.Bands[0].Columns[m_checkedKey].Width=20;
				ultraGrid.DisplayLayout.Bands[0].Columns[m_checkedKey].CellClickAction=CellClickAction.Edit;

			}
			// The marker column stays in the layout but is hidden when markers are disabled,
			// because other code reads its cells by key.
			if(m_dictionary!=null&&!m_dictionary.MarkerEnabled)
				ultraGrid.DisplayLayout.Bands[0].Columns[m_checkedKey].Hidden=true;
		}

		private void FormDictionaryContent_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
            // Saves the bounds under the same key that the constructor loaded them with.
            if (m_dictionary != null) SaveBounds(m_dictionary.DictionaryCode);
            else SaveBounds();
		}

		#endregion

		#region Основные функции

		private string GetColumnCaption(string key)
		{
			if(key==null||key.Trim()==string.Empty) return "";
			// Single quotes are doubled for DataTable.Select, so key O'K becomes FIELD_DATA =
			// 'O''K'.
			string filter=String.Format("FIELD_DATA = '{0}'",key.Replace("'","''"));

			DataRow[] viewRows=m_dictionary.Schema.ViewFields.Select(filter);
			// A title is returned only when exactly one view field matches; no match or several
			// matches give empty, and AdjustGridColumns then hides the column.
			if(viewRows.Length==1)
			{    
				return viewRows[0]["TITLE"].ToString();                 
			}
			return string.Empty;
		}

		private void ultraGrid_DoubleClickRow(object sender, DoubleClickRowEventArgs e)
		{
			// Group-by and filter rows hold no record, so a double click on them is ignored.
			if((e.Row is UltraGridGroupByRow)||(e.Row is UltraGridFilterRow)) return;
			// ubOK_Click closes the form with OK, or leaves it open when it fails.
			ubOK_Click(null,e);
		}

		/// <summary>
		/// Получить список полей для отправки выбранных значени во внешние модули
		/// </summary>
		/// <returns></returns>
		private string[] GetFields()
		{
			string[] fields;
			// The bound control's comma list is used only when the call has no CallParams;
			// otherwise the dictionary's FieldList is used. Entries are lowercased but not
			// trimmed, so "Code, Name" gives "code" and " name".
			if(m_dictionary.Control!=null&&
				m_dictionary.Control.DictionaryFieldsList!=null&&
				m_dictionary.CallParams==null)
			{
				fields=m_dictionary.Control.DictionaryFieldsList.ToLower().Split(',');
			}
			else
			{
				if(m_dictionary.FieldList==null||m_dictionary.FieldList.Length<1) return null;
				fields=m_dictionary.FieldList;
			}
			if(fields!=null)
				for(int i=0;i<fields.Length;i++)
					fields[i]=fields[i].ToLower();
			return fields;
		}

		/// <summary>
		/// Builds the display text for one row. A wrapper such as f(A,B) is reduced to its first
		/// argument, the rest is split on '+', and tokens starting with '[' are literals with the
		/// first and last character dropped. Any other token names a cell. For example, CODE+[ -
		/// ]+NAME with CODE "01" and NAME "Доход" gives "01 - Доход".
		/// </summary>
		private static string GetByMsgSelOne(UltraGridRow row, string formatString)
		{
			if(Misc.IsStringEmpty(formatString)||row==null)return "";
			string result="";
			try
			{
				Regex wrapper=new Regex(@"^\w+\((.*)\)$");
				if (wrapper.IsMatch(formatString))
				{
					Match match=wrapper.Match(formatString);
					formatString=match.Groups[1].Value;
					formatString=formatString.Split(',')[0];
				}
				// разобъем формат отображения на атомарные строки
				string[] tokens=formatString.Split('+');
				foreach(string tok in tokens)
				{
					string curtok=tok.Trim();
					// это литерал
					if(curtok[0]=='[')
						result+=curtok.Substring(1,curtok.Length-2);
					else
						result+=row.Cells[curtok].Value.ToString();
				}
				
			}
			catch(Exception e)
			{
				ClientLogger.Error(string.Format("Ошибка извлечения формата значения строки из [{0}]при одном выбранном элементе",formatString),e);
				// On any error, including an empty token from "A++B", the raw format string is
				// shown instead.
				result=formatString;
			}
			return result;
		}

// По заданной строке грида отдает массив целевых значений из этой самой строки
/// Если в справочнике не задано каких полей нужно отдать - возвращаем null
		private string[] GetValues(UltraGridRow row)
		{
			// A null field list makes the caller fall back further, and Values stays null.
			string[] fields=GetFields();
			if(fields==null)return null;
			string[] values=new string[fields.Length];
			int index=0;
			// по именам полей извлечь значения
			foreach(string field in fields)
			{
				try
				{
					// A missing column or a blank cell gives an empty string in that slot.
					if(row.Band.Columns.Exists(field)&&(row.Cells[field].Value.ToString().Trim()!=string.Empty))
					{
						values[index]=row.Cells[field].Value.ToString();
					}
					else
						values[index]=string.Empty;
					index++;
				}
				catch
				{
					// After this message the index is not advanced, so the next field fills the
					// same slot and the last slot stays null.
					MessageBox.Show("Справочник: "+m_dictionary.DictionaryCode+"отсутствует поле: "+field);
				}
			}
			return values;
		}

		/// <summary>
		/// Fills every output property for OK. The extra tab returns its own values and no links.
		/// Otherwise, links come from the checked rows, and the active row supplies ActiveLink when
		/// nothing is checked. Values come from the first checked row, or from the active row when
		/// no checked row gave any.
		/// </summary>
		private void FillSelectedValues()
		{
			m_activeLink="";
            if (m_tabsMode && tabsControl.ActiveTab.Index == 1)
			{
				m_values=GetCustomValues();
				m_returnLinks="";
				m_multiValues=new string[1][];
				m_multiValues[0]=m_values;
				return;
			}
			m_returnLinks=GetLinksString(ultraGrid.Rows);
			if(Misc.IsStringEmpty(m_returnLinks)&&ultraGrid.ActiveRow!=null)
			{
				m_activeLink=ultraGrid.ActiveRow.Cells[m_dictionary.Schema.CloseCode].Text;
			}
			// An empty links string splits into one empty element, so SelectedLinks is never an
			// empty array here.
			m_dictionary.SelectedLinks=m_returnLinks.TrimEnd(',').Split(',');
			
            m_values = null;
			if(m_dictionary.MarkerEnabled)// Если есть разрешение на пометки выбираем помеченные строки
			{
				UltraGridRow[] checkedRows=GetCheckedRows(ultraGrid.Rows);
				m_multiValues=new string[checkedRows.Length][];
				// получим поля по помеченным строкам
				for(int i=0;i<checkedRows.Length;i++)
				{
					m_multiValues[i]=GetValues(checkedRows[i]);					
				}
				if(m_multiValues.Length>0) m_values=m_multiValues[0];
				
            }
			// This branch runs when markers are off or nothing is checked, and it replaces
			// MultiValues with a single array.
			if(m_values==null&&ultraGrid.ActiveRow!=null&&!(ultraGrid.ActiveRow is UltraGridGroupByRow)&&
				!(ultraGrid.ActiveRow is UltraGridFilterRow))
			{
				m_values=GetValues(ultraGrid.ActiveRow);
                m_multiValues = new string[1][];
                m_multiValues[0] = m_values;
            }
		}

		private void SelectAll()
		{
			if(m_checkedKey==null||m_checkedKey.Trim()==string.Empty) return;
			// The helper walks all rows and their child bands.
			HierarchicalDictionary.SelectAllChild(ultraGrid.Rows,m_checkedKey,true);
		}

		private void UnSelectAll()
		{
			if(m_checkedKey==null||m_checkedKey.Trim()==string.Empty) return;
			// Links are cleared at once as well as the checks.
			m_returnLinks = "";
			HierarchicalDictionary.SelectAllChild(ultraGrid.Rows,m_checkedKey,false);
		}

		/// <summary>
		/// Collects checked rows depth first, each parent before its children. A row counts as
		/// checked only when its marker value converts to the string "1". A group-by row is skipped
		/// together with the rows under it.
		/// </summary>
		private UltraGridRow[] GetCheckedRows(RowsCollection coll)
		{
			List<UltraGridRow> checkedRows=new List<UltraGridRow>();
			if(coll==null) return checkedRows.ToArray();
			foreach(UltraGridRow row in coll)
			{
                if (row is UltraGridGroupByRow) continue;
				if(row.Cells[m_checkedKey].Value!=null&&row.Cells[m_checkedKey].Value.ToString()=="1")
					checkedRows.Add(row);
                if (row.HasChild())
                    for (int i = 0; i < row.ChildBands.Count; i++)
                        checkedRows.AddRange(GetCheckedRows(row.ChildBands[i].Rows));
			}
			return checkedRows.ToArray();
		}

		private string GetLinksString(RowsCollection coll)
		{
			UltraGridRow[] checkedRows=GetCheckedRows(coll);
			string result="";
			foreach(UltraGridRow row in checkedRows)
			{
				// For example, checked codes 10 and 20 give "10,20,", and the trim removes the
				// final comma.
				result+=String.Format("{0},",row.Cells[m_dictionary.Schema.CloseCode].Value);
			}
			return result.Trim(',');
		}

		private string[] GetCustomValues()
		{
			// The dictionary gets the same map object, so the values filled in below also become
			// its cached values.
			m_dictionary.CachedValue=  m_cachedResult;

			string[] fields=GetFields();
			if(fields==null)return null;
			string[] values=new string[fields.Length];
			string[] copyFields=fields.Clone() as string[];
			// A sorted copy allows BinarySearch, while the result keeps the caller's field order.
			Array.Sort(copyFields);
			foreach(ControlTemplate ct in m_additionBkDocument.Controls)
			{

				if(Array.BinarySearch(copyFields,ct.FieldData.ToLower())>-1)
				{
					// StringDictionary keys ignore case, so a control's mixed-case FieldData is
					// later found by its lowercased field name.
					if(!m_cachedResult.ContainsKey(ct.FieldData)) m_cachedResult.Add(ct.FieldData,"");
					m_cachedResult[ct.FieldData]=ct.Text;
				}
				if(Array.BinarySearch(copyFields,ct.FieldKey.ToLower())>-1)
				{
					if(!m_cachedResult.ContainsKey(ct.FieldKey)) m_cachedResult.Add(ct.FieldKey,"");
					m_cachedResult[ct.FieldKey]=ct.Value==null?"":ct.Value.ToString();
				}
			}
			int index=0;
			// по именам полей извлечь значения
			foreach(string field in fields)
			{
				try
				{
					// A field that no control supplied, or that has empty text, gives an empty
					// string.
					if(m_cachedResult.ContainsKey(field)&&!Misc.IsStringEmpty(m_cachedResult[field]))									
						values[index]=m_cachedResult[field];
					else
						values[index]=string.Empty;
					
					index++;
				}
				catch
				{
					MessageBox.Show(String.Format("Справочник: {0} отсутствует поле: {1}",m_dictionary.DictionaryCode,field));
				}
			}
			return values;
			
		}
		private void ubOK_Click(object sender, EventArgs e)
		{
			try
			{
				// Local records are saved before the selection is read, so a save failure jumps to
				// the catch and keeps the form open.
				if(m_dictionary!=null&&m_dictionary.LocalDictionarySupported)
					m_dictionary.SaveLocalDictionary();
				
				FillSelectedValues();  
				char[] trimBrackets={'[',']'};
				// отображаемое значение строки
				if(!Misc.IsStringEmpty(m_returnLinks)) 
				{
					// For n checked links: n = 1 uses SelectFormat[1] on the first checked row, 1
					// < n < top-level row count gives SelectFormat[2] followed by n, and n equal
					// to the row count uses SelectFormat[3]. For example, 3 of 10 with "Выбрано: "
					// gives "Выбрано: 3". With 1 of 1, the later test wins and SelectFormat[3] is
					// used.
					m_dictionary.SelectedLinks=m_returnLinks.TrimEnd(',').Split(',');
					if(m_dictionary.SelectedLinks.Length==0)// ничего не выбрано
						m_displayString=m_dictionary.SelectFormat[0].Trim(trimBrackets);
					if (m_dictionary.SelectedLinks.Length==1) // По сообщению одного выбранного значения
						m_displayString=GetByMsgSelOne(GetCheckedRows(ultraGrid.Rows)[0],m_dictionary.SelectFormat[1].Trim(trimBrackets));
					if(m_dictionary.SelectedLinks.Length>1&&m_dictionary.SelectedLinks.Length<ultraGrid.Rows.Count)
						m_displayString=m_dictionary.SelectFormat[2].Trim(trimBrackets)+m_dictionary.SelectedLinks.Length;
					if(m_dictionary.SelectedLinks.Length==ultraGrid.Rows.Count)
						m_displayString=m_dictionary.SelectFormat[3].Trim(trimBrackets);
				}
				else
				{
					// Without links the text is SelectFormat[0]; in single mode the active row
					// overrides it through SelectFormat[1].
					if(Misc.IsStringEmpty(m_returnLinks))// ничего не выбрано
						m_displayString=m_dictionary.SelectFormat[0].Trim(trimBrackets);
					if(!m_dictionary.MarkerEnabled)// По сообщению одного выбранного значения
						m_displayString=GetByMsgSelOne(ultraGrid.ActiveRow,m_dictionary.SelectFormat[1].Trim(trimBrackets));
				}
				DialogResult=DialogResult.OK;
				Close();
			}
			catch(Exception ex) 
			{ 
				// если наблюдается ошибка не закрывать окно
				ClientLogger.Error("Ошибка обработки кнопки OK",ex);
			}
		}

		private Hashtable AddLocalCorrespondent(Hashtable rowData)
		{
			// Defaults for a new correspondent are set only for keys that the grid actually has.
			if(rowData.ContainsKey("ACC_TYPE"))  rowData["ACC_TYPE"]=-1;
			if(rowData.ContainsKey("CORR_TYPE")) rowData["CORR_TYPE"]=-1;
			if(rowData.ContainsKey("own")) rowData["own"]=1;
			return EditLocalCorrespondent(rowData,"Добавление корреспондента");
		}

		private Hashtable AddLocalNote(Hashtable rowData)
		{
			return EditLocalNote(rowData,"Добавление примечания");
		}

		private Hashtable AddLocalBank(Hashtable rowData)
		{
			return EditLocalBank(rowData,"Добавление банка");
		}
		
		/// <summary>
		/// Keys are all band-0 columns, hidden ones included. A null row gives empty strings, which
		/// is the blank form that AddRecord uses.
		/// </summary>
		private Hashtable GetRowData(UltraGridRow row)
		{
			Hashtable rowData=new Hashtable();
			foreach(UltraGridColumn column in ultraGrid.DisplayLayout.Bands[0].Columns)
			{
				if(row==null)
					rowData.Add(column.Key,"");
				else
					rowData.Add(column.Key,row.Cells[column].Text);
			}
			return rowData;
		}

		/// <summary>
		/// Keys without a matching cell are ignored, so editor extras do not throw.
		/// </summary>
		private static void SetRowData(UltraGridRow row, IDictionary data)
		{
			string key;
			foreach(object kobj in data.Keys)
			{
				key=kobj.ToString();
				// проверяем наличие столбца с таким именем
				if(row.Cells.IndexOf(key)>-1)
					row.Cells[key].Value=data[key];
			}
		}

		/// <summary>
		/// Opens the modal editor that matches the local type; a type not listed keeps the blank
		/// map and still adds a row. A null result adds nothing. Required columns still empty
		/// become 0, and the code is set to DBNull.
		/// </summary>
		private void AddRecord()
		{
			Hashtable rowValues=GetRowData(null);
			switch(m_dictionary.LocalDictionaryType)
			{
				case LocalDictionaryDataType.Correspondent:
					rowValues=AddLocalCorrespondent(rowValues);
					break;
				case LocalDictionaryDataType.Bank:
					rowValues=AddLocalBank(rowValues);
					break;
				case LocalDictionaryDataType.Note:
					rowValues=AddLocalNote(rowValues);
					break;
			}				
			if(rowValues==null) return;
			UltraGridRow row=ultraGrid.Rows.Band.AddNew();
			ultraGrid.ActiveCell=row.Cells[0];
			SetRowData(row,rowValues);
			
			DataRowView data=row.ListObject as DataRowView;
			if(data!=null)
			{
				foreach(DataColumn column in data.Row.Table.Columns)
				{
					if(!column.AllowDBNull)
					{
						if(data[column.ColumnName]==null||data[column.ColumnName]==DBNull.Value)
							data[column.ColumnName]=0;
					}
				}
				// Устанавливам значение кода 
				data[m_dictionary.Schema.CloseCode]=DBNull.Value;
			}
            // The colour marks the row as local until ultraGrid_InitializeRow colours Added rows
            // on the next initialization.
            row.Appearance.BackColor = m_localRecordColor;
			ultraGrid.UpdateData();
			row.Selected=true;
		}

		private void DeleteRecord(UltraGridRow ultraGridRow)
		{
			if(ultraGridRow==null) return;
			// Only rows still in Added or Detached state, meaning rows created here, can be
			// deleted; the check reads the active row, which is what the toolbar passes.
			DataRowView rowView=ultraGrid.ActiveRow.ListObject as DataRowView;	
			if(rowView==null||(rowView.Row.RowState!= DataRowState.Added
				&& rowView.Row.RowState!=DataRowState.Detached))
			{
				MessageBox.Show("Для удаления выберите строку из локального справочника.",
					"Удаление не возможно",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
				return;
			}
			// The grid's own delete prompt is suppressed.
			ultraGridRow.Delete(false);
		}

		/// <summary>
		/// Copies every cell of the active row into a new row and clears the code. Per-cell
		/// failures are only logged. If editing is refused or cancelled, the copy is deleted and
		/// the original row becomes active again.
		/// </summary>
		private void CopyRecord()
		{
			UltraGridRow row=ultraGrid.ActiveRow;
			if(row==null) return;

			UltraGridRow newRow=ultraGrid.Rows.Band.AddNew();
			foreach(UltraGridCell cell in row.Cells)
			{
				try
				{
					newRow.Cells[cell.Column].Value=cell.Value;				
				}
				catch(Exception ex)
				{
					ClientLogger.Error("Ошибка при копировании записи для локального справочника",ex);
				}
			}
			if(m_dictionary!=null&&newRow.Cells.IndexOf(m_dictionary.Schema.CloseCode)>=0)
				newRow.Cells[m_dictionary.Schema.CloseCode].Value=null;
			if(!EditRecord(newRow))
			{
				newRow.Delete(false);
				newRow=row;
			}
			ultraGrid.UpdateData();
			ultraGrid.ActiveRow=newRow;
		}

		/// <summary>
		/// Modal editor; its Result is null when nothing is to be applied, which callers treat as
		/// cancel.
		/// </summary>
		private Hashtable EditLocalCorrespondent(Hashtable rowData, string caption)
		{
			FormAddCorrespondent form=new FormAddCorrespondent(rowData,m_dictionary);
			form.Text=caption;
			form.ShowDialog();
			return form.Result;
		}

		private Hashtable EditLocalNote(Hashtable rowData, string caption)
		{
			FormAddNote form=new FormAddNote(rowData,m_dictionary);
			form.Text=caption;
			form.ShowDialog();
			return form.Result;

		}

		private Hashtable EditLocalBank(Hashtable rowData, string caption)
		{
			FormAddBank form=new FormAddBank(rowData,m_dictionary);
			form.Text=caption;
			form.ShowDialog();
			return form.Result;

		}

		/// <summary>
		/// Returns true only when a local row was edited and the editor's values were written back;
		/// rows loaded from the server are refused with a message.
		/// </summary>
		private bool EditRecord(UltraGridRow ultraGridRow)
		{
			if(ultraGridRow==null) return false;
			DataRowView rowView=ultraGrid.ActiveRow.ListObject as DataRowView;			 
			if(rowView==null||(rowView.Row.RowState!= DataRowState.Added
				&& rowView.Row.RowState!=DataRowState.Detached))
			{
				MessageBox.Show("Для редактирования выберите строку из локального справочника.",
					"Редактирование не возможно",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
				return false;
			}
			Hashtable rowValues=GetRowData(ultraGridRow);
			switch(m_dictionary.LocalDictionaryType)
			{
				case LocalDictionaryDataType.Correspondent:
					rowValues=EditLocalCorrespondent(rowValues,"Редактирование корреспондента");
					break;
				case LocalDictionaryDataType.Bank:
					rowValues=EditLocalBank(rowValues,"Редактирование банка");
					break;
				case LocalDictionaryDataType.Note:
					rowValues=EditLocalNote(rowValues,"Редактирование примечания");
					break;
			}				
			if(rowValues==null) return false;
			SetRowData(ultraGridRow,rowValues);
			return true;
		}
		#endregion
       
		#region Обработка событий тулбара

		private void ultraToolbarsManager_ToolClick(object sender, ToolClickEventArgs e)
		{			
			// Each branch uses the tool key set in InitializeComponent; after any tool the record
			// count is refreshed.
			switch(e.Tool.Key)
			{
				case "btSaveGridSettings":	
					// Получаем имя грида который подвергается сохранению
					string lPath=String.Format("{0}\\{1}",VALSANO.Web.SmartBudget.KSCommon.Mapper.LayoutPath(m_dictionary.DictionaryCode),
						String.Format("{0}_grid#dict.xml",m_dictionary.SaveCode));
					ultraGrid.DisplayLayout.SaveAsXml(lPath);
					break;
				case "btAdd":
					AddRecord();
					break;
				case "btEdit":
					EditRecord(ultraGrid.ActiveRow);
					break;
				case "btDelete":					 
					DeleteRecord(ultraGrid.ActiveRow);
					break;
				case "btSelectAll":
					SelectAll();
					break;
				case "btUnSelectAll":
					UnSelectAll();
					break;
				case "refreshTool":
					UpdateFromServer();
					break;
				case "resizeColumnsTool":
					DriveColumns(((e.Tool as StateButtonTool).Checked));
					break;
				case "copyTool":
					CopyRecord();
					break;
			}
			UpdateRecordsCount();
		}
        
		#endregion

		#region Обработка событий от Грида
		
		/// <summary>
		/// Runs once per row, because reinitialization is skipped. In tabs mode or with FilterBk,
		/// rows are hidden when CODE is empty, made only of dots, or equal to the previous kept
		/// row's CODE. For example, codes 01, 01, 02 hide the second row.
		/// </summary>
		private void ultraGrid_InitializeRow(object sender, InitializeRowEventArgs e)
		{
			if(e.ReInitialize)return;
			if(m_tabsMode||(m_dictionary.CallParams!=null&&m_dictionary.CallParams.FilterBk))
			{
				if(!Misc.IsStringEmpty(e.Row.Cells["CODE"].Text)&&!Misc.IsStringEmpty(e.Row.Cells["CODE"].Text.Trim('.'))
					&&e.Row.Cells["CODE"].Text!=m_prevBkValue)
				{
					m_prevBkValue=e.Row.Cells["CODE"].Text;
				}
				else
				{
					e.Row.Hidden=true;
				}
			}
			// Rows with children show an indicator and start collapsed; rows without children show
			// none.
			if(!e.Row.HasChild())
			{
				e.Row.ExpansionIndicator=ShowExpansionIndicator.Never;
			}
			else
			{
				e.Row.ExpansionIndicator=ShowExpansionIndicator.Always;
                e.Row.CollapseAll();
			}

			DataRowView rowView=e.Row.ListObject as DataRowView;
            // Rows in Added state come from this form's editors and get the local colour and a
            // yellow selector.
            if (rowView != null && rowView.Row.RowState == DataRowState.Added)
            {
                e.Row.Appearance.BackColor = m_localRecordColor;
                e.Row.RowSelectorAppearance.ForeColor = Color.Yellow;
            }
		}

		private void ultraGrid_InitializeLayout(object sender, InitializeLayoutEventArgs e)
		{
			// Only tree data has child bands that need captions; there the headers are shown on
			// the root band alone.
			if(!m_treeViewMode) return;
			foreach(UltraGridBand band in e.Layout.Bands)
			{
				AdjustGridColumns(band );
				band.ColHeadersVisible=band.ParentBand==null;
				band.HeaderVisible=band.ParentBand==null;
			}
		}

		#endregion
        
		#region Обновление данных с сервера

		/// <summary>
		/// Edit and refresh tools stay off until the completion. The handler is attached before the
		/// call starts so the result cannot be missed. UpdateCompleted detaches it, so repeated
		/// refreshes do not stack handlers.
		/// </summary>
		private void UpdateFromServer()
		{
			SetEditButtonsEnabled(false);
			ultraToolbarsManager.Toolbars[0].Tools["refreshTool"].SharedProps.Enabled=false;
			m_statusmanager.ShowProgress=true;
			this.m_dictionary.Updated+=new AsyncCompletedHandler(UpdateCompleted);
			m_dictionary.UpdateFromServerAsync();
			m_statusmanager.StartProgress("Обновление справочника",true,false);
		}

		private void UpdateCompleted(object sender, OperationResult result)
		{
			m_statusmanager.ShowProgress=false;
			m_dictionary.Updated-=new AsyncCompletedHandler(UpdateCompleted);
			ultraToolbarsManager.Toolbars[0].Tools["refreshTool"].SharedProps.Enabled=true;
			SetEditButtonsEnabled(m_dictionary.LocalDictionarySupported);
			// Success rebinds through ShowData; Error shows a warning; any other result only
			// restores the tools.
			if(result==OperationResult.Success)
			{
				ShowData();
				return;
			}
			if(result==OperationResult.Error)
			{
				MessageBox.Show("Не удалось обновить справочник с сервера", "Внимание", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

        #endregion

		#region Обработка управляющих кнопок

		/// <summary>
		/// Switches between auto-fit and fixed widths on band 0. A measured width under 10 becomes
		/// 10, others get 20 added, and unmeasured columns get 20. For example, 84 becomes 104 and
		/// 6 becomes 10.
		/// </summary>
		private void DriveColumns(bool autoFit)
		{
			try
			{
				if(autoFit)
				{
					ultraGrid.DisplayLayout.AutoFitStyle = AutoFitStyle.ResizeAllColumns;
				}
				else
				{
					ultraGrid.DisplayLayout.AutoFitStyle = AutoFitStyle.None;
					foreach (UltraGridColumn col in ultraGrid.DisplayLayout.Bands[0].Columns)
					{
						if (!col.Hidden)
						{
							if (m_columnWidths.ContainsKey(col.Key))
								col.Width = (m_columnWidths[col.Key] < 10) ? (10) : (m_columnWidths[col.Key]+20);
							else
								col.Width = 20;
						}                    
					}
				}
			}
			catch(Exception e)
			{
				ClientLogger.Error("Ошибка подгонки колонок",e);
			}
		}

		#endregion

		#region Обработка событий ТабКонтрола
		private void tabsControl_ActiveTabChanged(object sender, ActiveTabChangedEventArgs e)
		{
            // Only opening the extra tab with a real record row active copies that row into the
            // controls: FieldData sets the text and FieldKey sets the value.
            if (e.Tab.Index != 1) return; 
			if(ultraGrid.ActiveRow==null||ultraGrid.ActiveRow is UltraGridGroupByRow||ultraGrid.ActiveRow is UltraGridFilterRow) return;
			foreach(ControlTemplate ct in m_additionBkDocument.Controls)
			{
				if(!Misc.IsStringEmpty(ct.FieldData)&&(ultraGrid.ActiveRow.Band.Columns.IndexOf(ct.FieldData))>-1)
				{
					ct.Text=ultraGrid.ActiveRow.Cells[ct.FieldData].Text; 
                }
				if(!Misc.IsStringEmpty(ct.FieldKey)&&(ultraGrid.ActiveRow.Band.Columns.IndexOf(ct.FieldKey))>-1)
				{
					ct.Value=ultraGrid.ActiveRow.Cells[ct.FieldKey].Value;
				}
			}
		}
		#endregion

		#region Обработка нажатий горячих клавиш
		private void FormDictionaryContent_KeyDown(object sender, KeyEventArgs e)
		{
			// KeyPreview lets the form see Enter first; it acts as OK only without tabs or on the
			// grid tab.
			if(e.KeyData==Keys.Return)
				if(!m_tabsMode||(m_tabsMode&&tabsControl.ActiveTab.Index==0))
				{
					ubOK_Click(null,null);
				}
		}
        #endregion

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Clears the outputs so a caller reading them after Cancel finds no selection; the
            // Cancel result comes from the button itself.
            m_values = null;
            m_returnLinks = "";
            Close();
        }

		private void UpdateRecordsCount()
		{
			// FilteredInRowCount counts only rows passing the current filter, so a filter that
			// hides everything shows "Нет записей".
			if(ultraGrid.Rows.FilteredInRowCount==0)
			{
				statusBar.Panels[0].Text="Нет записей";
				return;
			}
			statusBar.Panels[0].Text=String.Format("Всего записей: {0}",ultraGrid.Rows.FilteredInRowCount);
		}

		private void VisibleRowCountChanged(object sender, AfterRowFilterChangedEventArgs args)
		{
			UpdateRecordsCount();
		}
	}
}
