using System;
using System.Data;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Interfaces;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;

namespace VALSANO.Web.SmartBudget.Classes
{
	/// <summary>
	/// Summary description for ComplexData.
	/// </summary>
	public class ComplexData : IManagableObject
	{
		#region Members-----------------------------------
        // параметры для получения данных
        private readonly ObjectManagerParams m_objectManagerParams;

        /// <summary>
        /// Заголовок комплекса
        /// </summary>
        private static string m_title = "";

		/// <summary>
		/// Таблица с настройками
		/// </summary>
		private static DataTable m_settingsTable = null;

		/// <summary>
		/// Static state: all instances share one settings table, title and load flag.
		/// </summary>
		private static bool m_loaded = false;

		#endregion //-------------------------------------

		#region Properties--------------------------------
		
		static public string Title
		{
			get { return m_title;}
		}


		static public DataTable SettingsTable
		{
			get { return m_settingsTable;}
		}


		static public bool Loaded
		{
			get {return m_loaded;}
		}

		#endregion
        /// <summary>
        /// Конструктор класса.
        /// Обычный конструктор для класса берущего данные в кеш по оповещению .... и и и
        /// и умеющего работать с сервером самостоятельно
        /// </summary>
        public ComplexData()
        {
            m_objectManagerParams = new ObjectManagerParams();
            m_objectManagerParams.connectionString = SmartClientSettings.ConnectionString;
            // Unlike the schema cache, this file goes through FilePath rather than a named
            // directory.
            m_objectManagerParams.fileName = Mapper.FilePath("complexdata.xml");
            m_objectManagerParams.isDownloadForced = SmartClientSettings.ForceComplexSettings;
        }

		//--------------------------------------------------
		private static void InitData(DataSet data)
		{
			try
            {
                m_settingsTable = data.Tables[0];
                DataRow[] rows = data.Tables[0].Select("PROP_CODE='TITLE'");
                // Throws when there is no TITLE row; the catch then marks the data as not loaded.
                m_title = rows[0]["VALUE"].ToString();
                SmartClientSettings.ComplexName = m_title;
                m_loaded = true;
			}
			catch (Exception ex)
			{
				ClientLogger.Error("Ошибка инициализации данных о комплексе", ex);
				m_loaded = false;
			}
		}

        /// <summary>
        /// Метод для загрузки данных через кэш
        /// </summary>
        public object GetFromFileCache()
        {
            ClientLogger.Debug(String.Format("Пытаемся загрузить данные о комплексе из кэша [{0}].", m_objectManagerParams.fileName));
            try
            {
                DataSet ds = ObjectSerializer.Deserialize(m_objectManagerParams.fileName, typeof(DataSet)) as DataSet;
                if (ds == null)
                {
                    ClientLogger.Error("Ошибка загрузки данных о комплексе из кэша");
                    m_loaded = false;
                    return null;
                }
                // Set before InitData, which sets it again or clears it if the title cannot be
                // read; then the cache counts as missing and the data is taken from the service.
                m_loaded = true;
                // Заполняем переменные
                InitData(ds);
                if (!m_loaded)
                {
                    return null;
                }
                ClientLogger.Debug("Данные комплекса загружены из кэша.");
                return ds;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(String.Format("Ошибка при загрузке данных комплекса из кэша, возвращаем null [{0}].", m_objectManagerParams.fileName), ex);
            }
            return null;
        }
        /// <summary>
        /// Метод работы с веб-сервером
        /// </summary>
        public object GetFromWebService(KSSmartService service)
        {
            ClientLogger.Debug("Получение данных о комплексе через Web-сервис");
            try
            {
				// Reset first so a failure below leaves the data marked as not loaded.
				m_loaded = false;
                ServerResult res = CommonUtils.GetDataSet(m_objectManagerParams.connectionString, "GET_OBJECT_FIELDS @cObj='PROJECT',@nVisible=0");
                if (!res.Success)
                {
                    ClientLogger.Error(string.Format("Ошибка на сервисе, при закгрузке данных о комплексе. {0}",res.LogMessage));
                    // Only the failed service result is kept in the params for the caller.
                    m_objectManagerParams.Result = res;
                    return null;
                }
                DataSet ds = (res as ServerQueryResult).Data as DataSet;
				if (ds == null)
				{
					ClientLogger.Error("Ошибка загрузки данных о комплексе");
					return null;
				}
				// InitData fills the title and settings and sets the load flag.
				InitData(ds);
                return ds;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка получения данных о комплексе", ex);
                // Service errors propagate, while cache errors return null.
                throw;
            }
        }

        public ObjectManagerParams ManagerParams
        {
            get { return m_objectManagerParams; }
        }
    }
}
