/*
 * Computes a numeric value for a document control, either by folding its formula items with "+" or
 * "*" or by fetching a "rospis" value from a server. When a parameter starts with ROSPIS_FUNC,
 * parsing subscribes this object to the Changed events of the argument controls and of their grid.
 * The first eight arguments trigger a server recalculation that is written into the related grid
 * rows. Later arguments trigger ordinary recalculation. m_rospisFields keeps the sorted names of
 * arguments without a control, and grid column changes are checked against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;

using Infragistics.Win.UltraWinGrid;

using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Interfaces;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Classes {
	internal class AutoNumCalculation : AutoCalculationBase
	{
		/// <summary>
		/// Stays empty until a rospis parameter is parsed, so RospisCheckerHandler returns at once
		/// until then.
		/// </summary>
		private string[] m_rospisFields = new string[0];
		public AutoNumCalculation(Document doc, ControlTemplate control)
			: base(doc, control, control.AutoNumCalculation)
		{
		}

		
		#region Методы вычисления да покатятся с горки

		/// <summary>
		/// Returns the function name followed by the trimmed arguments, so "F(a,b,c,d,e,f,g,h)"
		/// gives [F,a,b,c,d,e,f,g,h]. At least eight comma-separated arguments are required or
		/// pars[i] throws.
		/// </summary>
		private string[] ParseRospisParam(string strParametr, out bool handled)
		{
			List<string> paramList = new List<string>();
			handled = false;
			string parametrs = strParametr;
			// method[0] is the name and method[1] the text between the parentheses.
			string[] method = parametrs.Split(new char[] { '(', ')'});
			paramList.Add(method[0]);   //добавляем имя функции
			string[] pars = method[1].Split(new char[] { ',' });
			WGrid grid = null;
			List<string> unboundFields = new List<string>();
			// Arguments 0 to 7 are rospis inputs: bound ones recalculate the rospis directly, and
			// unbound names are recorded for the grid-level check.
			for (int i = 0; i < 8; i++)
			{
				string par = pars[i].Trim();
				paramList.Add(par);
				IControl argumentControl = m_control.DocumentControls.GetControl(m_control.Alias, par);
				if (argumentControl != null)
				{
					argumentControl.Changed += new ControlHandler(this.RospisChangedHandler);

					// The first argument that is a grid column supplies the grid to watch.
					if (grid == null && argumentControl is WGridColumn) grid = (argumentControl as WGridColumn).Grid;
				}
				else unboundFields.Add(par);
			}
			for (int i = 8; i < pars.Length; i++)
			{
				string par = pars[i].Trim();
				paramList.Add(par);
				IControl argumentControl = m_control.DocumentControls.GetControl(m_control.Alias, par);
				if (argumentControl != null)
				{
					argumentControl.Changed += new ControlHandler(this.ControlChangedHandler);
					if (grid == null && argumentControl is WGridColumn) grid = (argumentControl as WGridColumn).Grid;
				}
			}
			// handled becomes true only when some argument is a grid column.
			if (grid != null) 
			{
				grid.Changed += new ControlHandler(this.RospisCheckerHandler);
				handled = true;
			}
			//для заполнения параметра даты
			m_cachedControls.Add("", null);
			m_rospisFields = unboundFields.ToArray();
			// Sorted because RospisCheckerHandler looks names up with Array.BinarySearch.
			Array.Sort(m_rospisFields);
			return paramList.ToArray();
		}


		protected void RospisCheckerHandler(IControl sender, ControlHandlerArgs args)
		{
			WGridEventArgs gridArgs = args.Argument as WGridEventArgs;
			if (gridArgs == null || m_rospisFields.Length == 0 || Misc.IsStringEmpty(gridArgs.ColumnKey)) return;
			// BinarySearch returns a non-negative index only when the column key is one of the
			// unbound argument names.
			if (Array.BinarySearch(m_rospisFields, gridArgs.ColumnKey) > -1) this.RospisChangedHandler(sender, args);
		}

		protected void RospisChangedHandler(IControl sender, ControlHandlerArgs args)
		{
			// Set while cells are written below, so the resulting change events do not re-enter.
			if (m_resultEvaluating) return;   //не рекурсируем, однако все равно будем повторно проходить по циклу
			WGridEventArgs gridArgs = args.Argument as WGridEventArgs;
			if (gridArgs == null) return;
			
			// Layout: data[0] is the function name and data[1..8] are the first eight arguments.
			string[] data = m_cachedExpressions[m_calculationString];
			//сразу же рассчитаем росписи
			string res = CountRospis(data);
			// A failed or empty result is written as "0".
			if (Misc.IsStringEmpty(res)) res = "0";
			string[] groupFields = new string[7];
			// Copies data[1] through data[7] as the grouping fields.
			Array.Copy(data, 1, groupFields, 0, groupFields.Length);

			UltraGridRow[] rows = GetRepeatingRows(gridArgs.Row, groupFields);
			m_resultEvaluating = true;
			foreach (UltraGridRow row in rows)
			{
				// data[8], the eighth argument, names the target column.
				row.Cells[data[8]].Value = res;
			}
			m_resultEvaluating = false;

			CountRospisRest(data);
		}

		/// <summary>
		/// data[1] yields the script id and data[2..7] the six grouper values. Returns "" on an
		/// empty id, an unavailable service (message box shown) or a server error (logged).
		/// </summary>
		private string CountRospis(string[] data)
		{
			string script_id = this.GetEvalValue("", m_control.Alias, data[1]);
			if (Misc.IsStringEmpty(script_id)) return "";

			string analysys_date = String.Format("CONVERT(DATETIME, '{0}', 104)", CustomDateTime.ConvertToDBDate(m_control.DocumentControls.Document.GetDate()));
			if (Misc.IsStringEmpty(analysys_date)) return "";

			string[] tbl_groupers = new string[6];
			for (int i = 2; i < 8; i++)
			{
				tbl_groupers[i - 2] = this.GetEvalValue("", m_control.Alias, data[i]);
			}

			ServerGetResult serviceResult = ServiceWrapper.GetServiceConfirmed(SmartClientSettings.ConnectionString);
			if (!serviceResult.Success)
			{
				MessageBox.Show(serviceResult.UserMessage, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return "";
			}
			ServerQueryResult rospisResult = serviceResult.Service.GetRospis(SmartClientSettings.ConnectionString, script_id, analysys_date, tbl_groupers);
			if (!rospisResult.Success)
			{
				ClientLogger.Error(String.Format("Ошибка на сервисе при расчете росписи. {0}", rospisResult.LogMessage));				
				return "";
			}
			return rospisResult.Data as string;
		}

		protected override string[] ParseEvaluationParametr(string parametr, out bool handled)
		{
			if (parametr.StartsWith(ROSPIS_FUNC)) return this.ParseRospisParam(parametr, out handled);

			return base.ParseEvaluationParametr(parametr, out handled);
		}

		/// <summary>
		/// Starts from 0, or from 1 for "*", and non-numeric items count as 0. For example, items
		/// "2" and "3" with "*" give 1*2*3=6.
		/// </summary>
		public override void Evaluate()
		{
			if (!m_enabled) return;

			//для аддиционного присвоим 0 или 1
			double val = 0;
			if (m_operation == "*") val = 1;

			// With no cached controls, the control text is left unchanged.
			if (m_cachedControls.Count == 0) return;
			
			foreach (string item in m_formula)
			{
				string itemValue = this.EvaluateParameter(item);
				if (m_cachedControls.ContainsKey(item))
				{
					double localVal;
					
					if (!double.TryParse(itemValue, out localVal))
					{
						localVal = 0;
					}

					if (m_operation == "+") val += localVal;
					else if (m_operation == "*") val *= localVal;
					else if (Misc.IsStringEmpty(m_operation) && m_formula.Count == 1) val = localVal;
				}
			}

			m_lastCalculated = val.ToString();
			m_control.Text = val.ToString();
		}

		
		#endregion
	}
}
