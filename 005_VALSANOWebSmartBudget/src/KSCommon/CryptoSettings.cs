/*
 * Fetches the crypto settings from the server service and hands them back as a CryptoSettings
 * object inside a ServerResult. GetCryptoSettings first gets the service for the configured
 * connection string, then asks it for the settings text, and returns early with the failing result
 * at either step. Non-empty text is split into a certificate ID and a numeric provider. Exceptions
 * along the way are logged and turned into a failed result rather than thrown.
 */
using System;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.KSBase;

namespace VALSANO.Web.SmartBudget.KSCommon
{
    public class CryptoSettings
    {
        private string m_certID;
        private int m_provider;

        public string CertID
        {
            get
            {
                return m_certID;
            }
            set
            {
                m_certID = value;
            }
        }

        public int Provider
        {
            get
            {
                return m_provider;
            }
        }

        /// <summary>
        /// Private, so instances come only from GetCryptoSettings, which fills the fields directly.
        /// </summary>
        private CryptoSettings()
        {

        }

        public static ServerResult GetCryptoSettings()
        {
            ClientLogger.Debug("Получаем крипто-настройки");

            ServerResult toReturn;
            try
            {
                var serviceResult = ServiceWrapper.GetService(SmartClientSettings.ConnectionString);
                if (!serviceResult.Success)
                {
                    // A failed service lookup is passed back unchanged, carrying its own error.
                    return serviceResult;
                }
                //получим и выполним запрос на сервере
                ServerResult result = serviceResult.Service.GetCryptoSettings(SmartClientSettings.ConnectionString);
                //если получилась ошибка...
                if (result.Success == false)
                {
                    ClientLogger.Error("Ошибка на сервисе при получении крипто-настроек." + result.LogMessage);
                    return result;
                }
                //извлечём данные из выходного буфера
                var queryResult = result as ServerQueryResult;
                var settingsText = queryResult.Data as string;
                if (VALSANO.Web.SmartBudget.KSPrimary.Misc.IsStringEmpty(settingsText))
                {
                    ClientLogger.Error(string.Format("Получена пустая строка с крипто-настройками [{0}]", settingsText));
                    // The service lookup result is reused to report the empty settings text as a
                    // failure.
                    serviceResult.Success = false;
                    serviceResult.UserMessage = "Получена пустая строка с крипто-настройками.";
                    return serviceResult;
                }
                // Parts are separated by '$': the first is the certificate ID, the second the
                // provider number.
                string[] parts = settingsText.Split('$');
                var settings = new CryptoSettings();
                settings.m_certID = parts[0];
                // Parses straight into the field because Provider has no setter; non-numeric text
                // such as "abc" leaves the provider at 0.
                int.TryParse(parts[1], out settings.m_provider);
                toReturn = ServiceWrapper.GetResultObject(settings, true);
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка при получении крипто настроек.", ex);
                // The failed result carries the exception instead of letting it reach the caller.
                toReturn = ServiceWrapper.GetResultObject(null, ex);
            }
            return toReturn;
        }
    }
}
