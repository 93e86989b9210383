using System;

namespace VALSANO.Web.SmartBudget.Services
{
	/// <summary>
	/// Информация об окне, которое следует открыть на клиенте
	/// </summary>
	public class ControlDocumentResult
	{
		private int? m_state;

		/// <summary>
		/// Режимное окно, из которого вызвали окно документа
		/// </summary>
		public int? State
		{
			get { return m_state; }
			set { m_state = value; }
		}

		private String m_errorMessage;

		public String ErrorMessage
		{
			get { return m_errorMessage; }
			set { m_errorMessage = value; }
		}

		private string m_html;

		public string Html
		{
			get { return m_html; }
			set { m_html = value; }
		}	
	}
}
