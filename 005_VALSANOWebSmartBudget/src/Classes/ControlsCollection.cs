using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using Infragistics.Shared;
using Infragistics.Win;
using Infragistics.Win.Misc;
using Infragistics.Win.UltraWinGrid;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Classes
{
	/// <summary>
	/// Коллекция, содержащая интерфейсы IControl
	/// </summary>
	public class ControlsCollection : IControlsCollection, IEnumerable, IEnumerator, IDrawable
	{
		#region Поля

		/// <summary>
		/// Полный список всех видимых и невидимых контролов документа
		/// </summary>
		private readonly List<IControl> m_controlsList;

		/// <summary>
		/// Список контролов, содержащих сетку (название любое)
		/// </summary>
		private List<IControl> m_documentGridsList;

		/// <summary>
		/// Список контролов, содержащих дерево
		/// </summary>
		private List<IControl> m_documentTreeList;

		/// <summary>
		/// Список контролов, содержащих табы
		/// </summary>
		private readonly List<IControl> m_documentTabList;

		/// <summary>
		/// Раскладываемый документ
		/// </summary>
		private IDocument m_document;

		/// <summary>
		/// Все колонки всех сеток
		/// </summary>
		private readonly Dictionary<string,ControlTemplate> m_allGridColumns = new Dictionary<string, ControlTemplate>();

		/// <summary>
		/// Перечислитель списка контролов для членов IEnumerator
		/// </summary>
		private IEnumerator m_enumerator;

		#endregion

		#region Свойства

		/// <summary>
		/// Список контролов, содержащих сетку (название любое)
		/// </summary>
		public List<IControl> DocumentGridsList
		{
			get { return m_documentGridsList; }
			set { m_documentGridsList = value; }
		}

		/// <summary>
		/// Список контролов, содержащих дерево
		/// </summary>
		public List<IControl> DocumentTreeList
		{
			get { return m_documentTreeList; }
			set { m_documentTreeList = value; }
		}

		/// <summary>
		/// Список контролов, содержащих табы
		/// </summary>
		public List<IControl> DocumentTabsList
		{
			get { return m_documentTabList; }
		}

		/// <summary>
		/// Раскладываемый документ
		/// </summary>
		public IDocument Document
		{
			get { return m_document; }
			set { m_document = value; }
		}

		public Dictionary<string, ControlTemplate> AllGridColumns
		{
			get { return m_allGridColumns; }
		}

		#endregion

		#region Создание объекта

		/// <summary>
		/// Создает объект ControlsCollection из таблицы данных контролов документа
		/// </summary>
		/// <param name="rawControls">Таблица, содержащая данные контралов документа</param>
		/// <param name="documentValues">Данные документа</param>
		public ControlsCollection(DataTable rawControls, DataSet documentValues)
		{
			// A null table returns before any list is created, so every list stays null and later
			// calls that touch them (SetGridsParams, the indexer, Draw) throw; only
			// GetControlByFieldData(table, field) and GetControl check for this.
			if (rawControls == null)
				return;

			m_controlsList = new List<IControl>(rawControls.Rows.Count);
			m_documentGridsList = new List<IControl>();
			m_documentTreeList = new List<IControl>();
			m_documentTabList = new List<IControl>();

			foreach (DataRow controlRow in rawControls.Rows)
			{
				var control = ControlBuilder.CreateControl(controlRow) as ControlTemplate;
				if (control == null)
				{
					ClientLogger.Debug("Так как control == null, пропускаем");
					continue;
				}

				m_controlsList.Add(control);

				// Dictionary.Add throws on a repeated ObjCode, so two grid columns with the same
				// code abort construction; the key comparison is case-sensitive, unlike the
				// indexer.
				if (control is WGridColumn)
				    m_allGridColumns.Add(control.ObjCode, control);

				if (control is WGrid)
				{
					// An Alias that parses as an integer picks the table by position, e.g. "2"
					// binds the third table of documentValues; any other Alias picks the table by
					// name.
					int tableIndex; 
					if (int.TryParse(control.Alias, out tableIndex))
						(control as WGrid).DataSource = documentValues.Tables[tableIndex];
					else
						(control as WGrid).DataSource = documentValues.Tables[control.Alias];
					m_documentGridsList.Add(control);
				}
				if (control is WTree)
				{
					int tableIndex; 
					if (int.TryParse(control.Alias, out tableIndex))
						(control as WTree).DataSource = documentValues.Tables[tableIndex];
					else
						(control as WTree).DataSource = documentValues.Tables[control.Alias];
					m_documentTreeList.Add(control);
				}
				if (control is WTab)
				{
					var tab = control as WTab;
					// Only the first tab creates the UltraTabControl; every later tab is assigned
					// to that same parent, so all tabs of a document share one tab control.
					if(m_documentTabList.Count==0)
					{
						var tabControl = new Infragistics.Win.UltraWinTabControl.UltraTabControl();
						tab.Assign(tabControl);
					}
					else
					{
						tab.Assign((m_documentTabList[0] as WTab).Parent);
					}
					m_documentTabList.Add(tab);
				}

                // Runs after the type-specific binding above, so grids and trees already have
                // their DataSource when they initialize.
                control.InitControl();
				control.Changed += OnControlChanged;
			}

			//Инициализируем связи между таблицами и колонками
			foreach (WGrid grid in m_documentGridsList)
			{
				// Columns join a grid by matching Alias, ignoring case; this runs only after the
				// loop, so a column may appear before or after its grid among the rows.
				foreach (WGridColumn col in m_allGridColumns.Values)
				{
					if (grid.Alias.Equals(col.Alias, StringComparison.InvariantCultureIgnoreCase))
					{
						col.BindWGrid(grid);
						grid.Columns.Add(col.ObjCode, col);
					}
				}
			}

		    // Both steps call CountBounds, so they need every control already created and
		    // initialized; grid parameters are set before tab parameters.
		    SetGridsParams();
			SetTabsParams();
		}

		#endregion

		#region Появление на поверхности

		/// <summary>
		/// Определяет "родителя" для контрола <see cref="IControl"/>
		/// </summary>
		/// <param name="defaultContainer">Контейнер по умолчанию</param>
		/// <param name="parentCode">Код потенциального "родителя"</param>
		/// <returns></returns>
		private Control DetermineContainer(Control defaultContainer, string parentCode)
		{
			//Если код родителя не определен, родителем выступает контейнер по умолчанию
			if (parentCode.IsStringEmpty())
				return defaultContainer;

			// A parent code with no matching control yields null, and Draw then skips the child
			// entirely instead of placing it on the default container.
			IControl parent = this[parentCode];
			return parent != null ? parent.ThisControl : null;
		}

		/// <summary>
		/// Отрисовывает контрол, содержащий табы
		/// </summary>
		/// <param name="container"></param>
		private void DrawTabs(Control container)
		{
			if(m_documentTabList != null && m_documentTabList.Count > 0)
			{
				// Only the first tab's geometry positions and sizes the shared tab control.
				var tab = m_documentTabList[0] as WTab;
				var tabControl = tab.Parent;
				tabControl.Location = new System.Drawing.Point(tab.Left, tab.Top);
				tabControl.Size = new System.Drawing.Size(tab.Width, tab.Height);
				container.Controls.Add(tabControl);
			}
		}

		/// <summary>
		/// Формирует значение прямоугольника, включающего в себя ВСЕ контролы документа
		/// </summary>
		/// <returns></returns>
		private System.Drawing.Rectangle CountBounds()
		{
			// All extremes start at 0, so the rectangle always includes the origin: controls
			// spanning x 50..300 give Left 0 and Width 300, not Left 50.
			int maxRight = 0, minLeft = 0, minTop = 0, maxBottom = 0;

			foreach (ControlTemplate control in this) 
			{
				//Колонки сеток и сами таб-контролы не учитываем
				if (control is WGridColumn || control is WTab) continue;
				if (minLeft > control.ThisControl.Left) minLeft = control.ThisControl.Left;
				if (maxRight < control.ThisControl.Right) maxRight = control.ThisControl.Right;

				if (minTop > control.ThisControl.Top) minTop = control.ThisControl.Top;
				if (maxBottom < control.ThisControl.Bottom) maxBottom = control.ThisControl.Bottom;
			}

			if (DocumentTabsList.Count > 0)
			{
				var tab = DocumentTabsList[0] as WTab;
				if (maxRight < tab.Parent.Right) maxRight = tab.Parent.Right;
				if (minLeft > tab.Parent.Left) minLeft = tab.Parent.Left;

				if (minTop > tab.Parent.Top) minTop = tab.Parent.Top;
				if (maxBottom < tab.Parent.Bottom) maxBottom = tab.Parent.Bottom;
			}

			return new System.Drawing.Rectangle(minLeft, minTop, maxRight - minLeft, maxBottom - minTop);
		}

		/// <summary>
		/// Подгоняет размер контейнера под границы всех контролов документа
		/// </summary>
		/// <param name="container">Контейнер, в котором будет появляться документ</param>
		public void ResizeContainer(Control container)
		{
			var maxRectangle = this.CountBounds();

			// Left plus Width equals the rightmost edge, so the container reaches the farthest
			// control plus a 10-pixel margin, e.g. Right 300 gives Width 310.
			container.Width = maxRectangle.Left + maxRectangle.Width + 10;
			container.Height = maxRectangle.Top + maxRectangle.Height + 10;
		}


		/// <summary>
		/// Отрисовка всех контролов документа
		/// </summary>
		/// <param name="defaultContainer">Контейнер по умолчанию</param>
		/// <param name="toolTipManager">Менеджер всплывающих подсказок для Infragistics UI-кнопок. 
		/// Использоваться будет для кнопок <see cref="WButton"/></param>
		public void Draw(Control defaultContainer, Infragistics.Win.UltraWinToolTip.UltraToolTipManager toolTipManager)
		{
			//Откладка для UltraToolBar под Office 2007 Black
			Infragistics.Win.Office2007ColorTable.ColorScheme =
				Infragistics.Win.Office2007ColorScheme.Black;
			//Отрисовка контрола, содержащего таб-контрол(ы)
			DrawTabs(defaultContainer);

			// Controls are drawn in list order, so a parent must precede its children for its
			// ThisControl to be available when a child looks it up.
			foreach (IControl control in m_controlsList)
			{
				// Tabs are drawn before this loop so that controls parented to a tab find their
				// container already on the form.
				Control parentControl = DetermineContainer(defaultContainer, control.ParentCode);
				if (parentControl == null) continue;

				control.Draw(parentControl, toolTipManager);
				control.DocumentControls = this;
			}
		}

		/// <summary>
		/// Отрисовка всех контролов документа без контрола кнопок
		/// </summary>
		/// <param name="defaultContainer">Контейнер по умолчанию</param>
		public void Draw(Control defaultContainer)
		{
			//Отрисовка контрола, содержащего таб-контрол(ы)
			DrawTabs(defaultContainer);

			foreach (IControl control in m_controlsList)
			{
				Control parentControl = DetermineContainer(defaultContainer, control.ParentCode);
				if (parentControl == null) continue;

				control.Draw(parentControl);
				control.DocumentControls = this;
			}
		}

		#endregion

		#region Корректировка требуемых параметров контролов

		/// <summary>
		/// Определяет, какие сетки можно растягивать по вертикали или по горизонтали, в зависимости от обрамляющих контролов
		/// </summary>
		private void SetGridsAnchors()
		{
			//Сбрасываем привязки к краям у всех сеток
			foreach (WGrid grid in m_documentGridsList)
				grid.ThisControl.Anchor = AnchorStyles.None;

			// Only the first grid flagged HorizontalResizeable stretches sideways; later flagged
			// grids are treated like the rest.
			WGrid resizeHorizontalGrid = null;
			//Определяем сетку, которую можно растягивать по горизонтали, начиная от левой границы
			foreach (WGrid grid in m_documentGridsList)
				if (grid.HorizontalResizeable)
				{
					resizeHorizontalGrid = grid;
					// Assigning (not OR-ing) here replaces the None set above; the vertical pass
					// later adds Top/Bottom with |= so horizontal anchors survive.
					grid.ThisControl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
					break;
				}

			//Устанавливаем привязку к краям
			foreach (WGrid grid in m_documentGridsList)
				if (grid != resizeHorizontalGrid)
				{
					//Если растягиваемой сетки нет или у нее другой "родитель", контрол упирается в левую границу
					if (resizeHorizontalGrid == null || resizeHorizontalGrid.ParentCode != grid.ParentCode)
						grid.ThisControl.Anchor = AnchorStyles.Left;
					else if (grid.ThisControl != resizeHorizontalGrid.ThisControl)
						if (
							(resizeHorizontalGrid.ThisControl.Top >= grid.ThisControl.Top &&
							resizeHorizontalGrid.ThisControl.Top <= grid.ThisControl.Top + grid.ThisControl.Height) ||
							(grid.ThisControl.Top <= resizeHorizontalGrid.ThisControl.Top &&
							grid.ThisControl.Top + grid.ThisControl.Height >= resizeHorizontalGrid.ThisControl.Top)
							)
						{
							//Если контрол находится на одном горизонтальном уровне, мы упираемся со стороны, противоположной основному 
							grid.ThisControl.Anchor = (grid.ThisControl.Left < resizeHorizontalGrid.ThisControl.Left)
														? AnchorStyles.Left
														: AnchorStyles.Right;
						}
						else
						{
							//Если не на одном, упираемся просто в левую границу
							grid.ThisControl.Anchor = AnchorStyles.Left;
						}

				}

			// As with the horizontal pass, only the first grid flagged VerticalResizeable
			// stretches, gaining Top and Bottom on top of its horizontal anchor.
			WGrid resizeVerticalGrid = null;
			//Определяем сетку, которую можно растягивать, ближайшую к верхней границы
			foreach (WGrid grid in m_documentGridsList)
				if (grid.VerticalResizeable)
				{
					grid.ThisControl.Anchor |= AnchorStyles.Top | AnchorStyles.Bottom;
					resizeVerticalGrid = grid;
					break;
				}

			//Устанавливаем ближайшую прилегаемую границу
			foreach (WGrid grid in m_documentGridsList)
				if (grid != resizeVerticalGrid)
				{
					//Если растягиваемой сетки нет или у нее другой "родитель", контрол упирается в верхнюю границу
					if (resizeVerticalGrid == null || resizeVerticalGrid.ParentCode != grid.ParentCode)
						grid.ThisControl.Anchor |= AnchorStyles.Top;
					else if (grid.ThisControl != resizeVerticalGrid.ThisControl)
						if (
							(resizeVerticalGrid.ThisControl.Left >= grid.ThisControl.Left &&
							resizeVerticalGrid.ThisControl.Left <= grid.ThisControl.Left + grid.ThisControl.Width) ||
							(grid.ThisControl.Left <= resizeVerticalGrid.ThisControl.Left &&
							grid.ThisControl.Left + grid.ThisControl.Width >= resizeVerticalGrid.ThisControl.Left)
							)
						{
							//Если контрол находится на одном вертикальном уровне, мы упираемся со стороны, противоположной основному 
							grid.ThisControl.Anchor |= (grid.ThisControl.Top < resizeVerticalGrid.ThisControl.Top)
													? AnchorStyles.Top
													: AnchorStyles.Bottom;
						}
						else
						{
							//Если не на одном, упираемся просто в верхнюю границу
							grid.ThisControl.Anchor |= AnchorStyles.Top;
						}
				}
		}

		/// <summary>
		/// Корректирует значения всех значений, которые можно растягивать
		/// </summary>
		public void SetGridsParams()
		{
			// With no grids nothing is resized and no anchors are set.
			if (m_documentGridsList.Count == 0) return;

			// Bounds are taken before SetGridAppearence, so every grid sees the layout as loaded,
			// not as altered by earlier grids in this loop.
			var maxRectangle = CountBounds();

			foreach (WGrid grid in m_documentGridsList)
				grid.SetGridAppearence(maxRectangle);

			//Растягиваем в обе стороны одну сетку, если это единственная сетка в документе
			if (m_documentGridsList.Count == 1)
			{
				(m_documentGridsList[0] as WGrid).HorizontalResizeable = true;
				(m_documentGridsList[0] as WGrid).VerticalResizeable = true;
			}

			//Устанавливаем параметры привязок к краям
			SetGridsAnchors();
		}

		/// <summary>
		/// Корректирует сами табы и таб-контрол, на котором отображаются таб-контролы
		/// </summary>
		private void SetTabsParams()
		{
			if (m_documentTabList.Count == 0) return;

			var maxRectangle = CountBounds();

			(m_documentTabList[0] as WTab).InitParentTabControl(maxRectangle);
		}

		#endregion

		#region Обращение к объекту

		/// <summary>
		/// Возвращает значение контрола по его коду
		/// </summary>
		/// <param name="controlObjCode">Код контрола</param>
		/// <returns></returns>
		public string GetControlValueByObjCode(string controlObjCode)
		{
			// A code ending in "_h" asks for the control's Value instead of its Text; e.g. "sum_h"
			// reads Value of control "sum".
			bool hiddenValue = false;
			// Lower-casing happens before the suffix test, and the indexer ignores case anyway.
			controlObjCode = controlObjCode.ToLower();
			if (controlObjCode.EndsWith("_h", StringComparison.InvariantCultureIgnoreCase))
			{
				//У софтового контрола _h - это hiddenValue, по умолчанию самих контролов _h не существует
				controlObjCode = controlObjCode.Substring(0, controlObjCode.Length - 2);
				hiddenValue = true;
			}

			IControl control = this[controlObjCode];
			if (control == null)
			{
				ClientLogger.Error(string.Format("Контрол [{0}] отсутствует в коллекции", controlObjCode));
				return null;
			}

			// When Value is null a "_h" request falls back to Text.
			string value = (hiddenValue && control.Value != null) ? control.Value.ToString() : control.Text;
			// Date choosers always return SqlConvertibleText, overriding both Value and Text, even
			// for "_h" requests.
			if (control is WDateChooser)
				value = (control as WDateChooser).SqlConvertibleText;
			return value;
		}

		/// <summary>
		/// Получает значение для колонки по первом ряде (или по активному ряду) по коду сетки и поля
		/// </summary>
		/// <param name="gridCode">Код сетки</param>
		/// <param name="fieldName">Название поля</param>
		/// <returns></returns>
		public string GetValueFromGrid(string gridCode, string fieldName)
		{
			// Returns from the first matching grid that has the column and at least one row;
			// otherwise keeps searching and finally returns null.
			foreach (WGrid grid in m_documentGridsList)
				if (grid.ObjCode.Equals(gridCode, StringComparison.InvariantCultureIgnoreCase))
					if (grid.ThisGrid != null)
						if (grid.ThisGrid.DisplayLayout.Bands[0].Columns.IndexOf(fieldName) != -1)
							if (grid.ThisGrid.Rows.Count >= 1)
							{
								// The active row is preferred; without one the first row is read.
								UltraGridRow row = grid.ThisGrid.ActiveRow;
								if (row == null) row = grid.ThisGrid.Rows[0];
								return row.Cells[fieldName].Text;
							}
			return null;
		}

		/// <summary>
		/// Получает значение для колонки из первой сетки
		/// </summary>
		/// <param name="fieldName">Название поля</param>
		/// <returns></returns>
		public string GetValueFromGrid(string fieldName)
		{
			if (m_documentGridsList.Count == 0)
				return null;

			// "First grid" means first in definition order, not first on screen.
			var grid = m_documentGridsList[0].ThisControl as UltraGrid;
			if (grid == null) return null;
			if (grid.DisplayLayout.Bands[0].Columns.IndexOf(fieldName) == -1) return null;
			if (grid.Rows.Count < 1) return null;
				
			UltraGridRow row = grid.ActiveRow;
			if (row == null) row = grid.Rows[0];
			return row.Cells[fieldName].Text;
		}

		/// <summary>
		/// Устанавливает значение для колонки по конкретной таблице
		/// </summary>
		/// <param name="tableCode">Код таблицы</param>
		/// <param name="fieldName">Название поля</param>
		/// <param name="value">Новое значение</param>
		/// <returns></returns>
		public bool SetValueToTable(string tableCode, string fieldName, object value)
		{
			// Grids bound to the table are tried first so the change goes through the grid and its
			// UpdateData; the raw DataTable is written only when no such grid accepts it.
			foreach (WGrid grid in m_documentGridsList)
				if (grid.Alias.Equals(tableCode, StringComparison.InvariantCultureIgnoreCase))
					if(SetValueToGrid(grid.ObjCode, fieldName, value)) return true;
			
			foreach (DataTable table in m_document.Data.Values.Tables)
				if (table.TableName.Equals(tableCode, StringComparison.InvariantCultureIgnoreCase))
					if (table.Columns.Contains(fieldName))
						if (table.Rows.Count != 0)
						{
							// Only the first row is written; an empty value is stored as DBNull,
							// and an empty table makes this branch return false.
							if (value.IsStringEmpty()) table.Rows[0][fieldName] = DBNull.Value; else table.Rows[0][fieldName] = value;
							return true;
						}
			
			return false;
		}

		/// <summary>
		/// Устанавливает значение для колонки по первом ряде (или по активному ряду) по коду сетки и поля
		/// </summary>
		/// <param name="gridCode">Код сетки</param>
		/// <param name="fieldName">Название поля</param>
		/// <param name="value">Новое значение</param>
		/// <returns></returns>
		public bool SetValueToGrid(string gridCode, string fieldName, object value)
		{
			foreach (WGrid grid in m_documentGridsList)
				if (grid.ObjCode.Equals(gridCode, StringComparison.InvariantCultureIgnoreCase))
					if (grid.ThisGrid != null)
						if (grid.ThisGrid.DisplayLayout.Bands[0].Columns.IndexOf(fieldName) != -1)
							if (grid.ThisGrid.Rows.Count >= 1)
							{
								UltraGridRow row = grid.ThisGrid.ActiveRow;
								if (row == null) row = grid.ThisGrid.Rows[0];
								// Only string empties become DBNull here; other values are stored
								// as given.
								if (value is string && value.IsStringEmpty()) value = DBNull.Value;
								row.Cells[fieldName].Value = value;
								// Pushes the cell edit into the bound data source so the change is
								// visible to code reading the table.
								grid.ThisGrid.UpdateData();
								return true;
							}
				
			return false;
		}

		#endregion

		#region Работа со списком

		/// <summary>
		/// Получает <see cref="IControl"/> по его коду
		/// </summary>
		/// <param name="key">Код контрола</param>
		public IControl this[string key]
		{
			get
			{
				// Linear search ignoring case; with duplicate codes the first control in
				// definition order wins.
				foreach (IControl control in m_controlsList)
					if (control.ObjCode.Equals(key, StringComparison.InvariantCultureIgnoreCase))
						return control;
				return null;
			}
		}

		/// <summary>
		/// Проверяет наличие незаполненных обязатальных полей
		/// </summary>
		/// <returns></returns>
		public bool CheckRequiredValues(out string message)
		{
			// The list starts with a line break so the numbered items begin on their own line
			// after the heading.
			string missingTitles = "\r\n";
			message = "";
			bool allFilled = true;
			int i = 0;
			foreach (ControlTemplate control in m_controlsList)
				if (!control.AllowEmpty && control.IsEmpty)
				{
					i++;
					missingTitles += string.Format("{0}. {1}\r\n",i, control.Title);
					allFilled = false;
				}
			if (!allFilled) message = string.Format("Не заполнены следующие обязательные реквизиты:\r\n{0}", missingTitles);
			return allFilled;
		}

		#region События

		public event ControlHandler ControlChanged;

		/// <summary>
		/// Отлавливает события ControlChanged для всех контролов в списке.
		/// Перебрасывает события ControlChanged для <see cref="IControlsCollection"/>
		/// </summary>
		/// <param name="sender">Объект, вызвавший событие</param>
		/// <param name="args">Данные события</param>
		private void OnControlChanged(IControl sender, ControlHandlerArgs args)
		{
			// Handlers attached here receive change events from every control in the collection,
			// with the original control as sender.
			if (ControlChanged != null) ControlChanged(sender, args);
		}

        public IControl GetControlByFieldData(string fieldData)
        {
            // An empty search key returns null rather than matching controls whose FieldData is
            // empty.
            if (fieldData.IsStringEmpty()) return null;
            foreach (ControlTemplate control in m_controlsList)
                if (control.FieldData.Equals(fieldData, StringComparison.InvariantCultureIgnoreCase))
                    return control;
            return null;
        }

		/// <summary>
		/// Получает контрол из колекции, привязанный к определенному полю таблицы
		/// </summary>
	    public IControl GetControlByFieldData(string table, string field)
	    {
			if (m_controlsList == null) return null;

			// Controls lacking Alias or FieldData are skipped, so unbound controls never match.
			foreach (ControlTemplate control in m_controlsList)
				if (!control.Alias.IsStringEmpty() && !control.FieldData.IsStringEmpty())
					if (control.Alias.Equals(table, StringComparison.InvariantCultureIgnoreCase) && 
						control.FieldData.Equals(field, StringComparison.InvariantCultureIgnoreCase))
						return control;
			return null;
	    }

		public IControl GetControl(string table, string field)
		{
			if (m_controlsList == null || table.IsStringEmpty() || field.IsStringEmpty()) return null;

			foreach (ControlTemplate control in m_controlsList)
				if (!control.Alias.IsStringEmpty() && !control.FieldData.IsStringEmpty())
					if (control.Alias.Equals(table, StringComparison.InvariantCultureIgnoreCase))
						if (control.FieldData.Equals(field, StringComparison.InvariantCultureIgnoreCase) ||
							control.FieldKey.Equals(field, StringComparison.InvariantCultureIgnoreCase))
							return control;
			return null;
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Получает перечислитель коллекции
		/// </summary>
		/// <returns></returns>
		public IEnumerator GetEnumerator()
		{
			return m_controlsList.GetEnumerator();
		}

		#endregion

		#region IEnumerator Members

		/// <summary>
		/// Перемещает перечислитель на следующий элемент коллекции
		/// </summary>
		/// <returns></returns>
		public bool MoveNext()
		{
			// One list enumerator is kept for MoveNext and Current, so they advance through the
			// collection; foreach goes through GetEnumerator instead.
			if (m_enumerator == null) m_enumerator = m_controlsList.GetEnumerator();
			return m_enumerator.MoveNext();
		}

		public void Reset()
		{
			// Reset always throws.
			throw new Exception("NO RESET");
		}

		/// <summary>
		/// Получает текущий элемент перечислителя
		/// </summary>
		public object Current
		{
			get { return m_enumerator != null ? m_enumerator.Current : null; }
		}

		#endregion

		#endregion
	}
}
