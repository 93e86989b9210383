using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace VALSANO.Web.SmartBudget.Forms
{
	/// <summary>
	/// Отладочный просмотр данных (Ctrl+D в списке и в документе): таблицы набора данных
	/// как они есть, без схемы документа
	/// </summary>
	public class FormDebug : Form
	{
		#region Fields

		private DataGrid m_grid;

		#endregion

		#region Constructors

		/// <summary>
		/// Инициализация
		/// </summary>
		/// <param name="data">Просматриваемые данные</param>
		public FormDebug(DataSet data)
		{
			InitializeComponent();
			Text = string.Format("Данные: {0}", data == null ? "нет" : data.DataSetName);
			// Сетка с источником DataSet показывает список таблиц и переходы по связям
			m_grid.SetDataBinding(data, "");
		}

		#endregion

		#region Private

		private void InitializeComponent()
		{
			m_grid = new DataGrid();
			SuspendLayout();

			m_grid.Dock = DockStyle.Fill;
			m_grid.ReadOnly = true;
			m_grid.CaptionText = "Таблицы";

			ClientSize = new Size(640, 480);
			Controls.Add(m_grid);
			StartPosition = FormStartPosition.CenterScreen;
			ResumeLayout(false);
		}

		#endregion
	}
}
