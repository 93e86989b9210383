using System;
using System.Xml.Serialization;
using VALSANO.Web.SmartBudget.KSPrimary;

namespace VALSANO.Web.SmartBudget.Services
{
	[XmlInclude(typeof(ControlDocumentResult))]
	[XmlInclude(typeof(SaveDocumentResult))]
	public class SaveDocumentResult
	{
		private String m_link;
		/// <summary>
		/// Идентификатор, который будет у документа на клиенте
		/// после сохранения
		/// </summary>
		public String Link
		{
			get { return m_link; }
			set { m_link = value; }
		}

		private String m_errorText;
		/// <summary>
		/// Текст ошибки, если она произошла.
		/// Либо пустое
		/// </summary>
		public String ErrorText
		{
			get { return m_errorText; }
			set { m_errorText = value; }
		}

		private String m_data;
		/// <summary>
		/// Данные, которые будут отправлены
		/// на клиент и закэшированы
		/// </summary>
		public String Data
		{
			get { return m_data; }
			set { m_data = value; }
		}

		private ControlDocumentResult m_controlDocumentResult;

		public ControlDocumentResult ControlDocumentResult
		{
			get { return m_controlDocumentResult; }
			set { m_controlDocumentResult = value; }
		}

		private String m_html;

		/// <summary>
		/// Серверный шаблон, из которого потом
		/// будет строиться
		/// </summary>
		public String Html
		{
			get { return m_html; }
			set { m_html = value; }
		}
	}
}
