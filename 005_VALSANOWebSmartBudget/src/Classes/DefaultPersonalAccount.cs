/*
 * Loads, changes and saves the user's default personal account. The account arrives as a string
 * array, either from a file cache or from a web service. InitAccount keeps the account's value and
 * text from that array and builds a filter of permitted account codes from its remaining entries.
 * Selection reuses that filter, either through an interactive dictionary or by matching an account
 * by text. Saving is asynchronous: a service request, a modal message form, background work, then
 * the Saved event.
 */
using System;
using System.Windows.Forms;

using VALSANO.Web.SmartBudget.KSCommon;
using VALSANO.Web.SmartBudget.Forms;
using VALSANO.Web.SmartBudget.KSPrimary;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.Interfaces;

namespace VALSANO.Web.SmartBudget.Classes
{
    public class DefaultPersonalAccount : IManagableObject
    {
        private const string m_accountField = "ACCOUNT";
        private const string m_textField = "CACCOUNT";

        /// <summary>
        /// The value as last loaded or saved. It is sent as the old value next to m_accountValue
        /// when saving, and it is updated after a successful save.
        /// </summary>
        private string m_loadedAccountValue = "";
        private string m_accountText = "";
        private string m_accountValue = "";
        private string m_accountsFilter = "";

        private FormMessage m_form;

        /// <summary>
        /// Holds the connection string, the cache file path, the forced-download flag and the
        /// progress message. Received also stores failed service results in it through
        /// ManagerParams.
        /// </summary>
        private readonly ObjectManagerParams m_objectManagerParams;

        public string Account
        {
            get { return m_accountText; } 
        }

        public string AccountValue
        {
            get { return m_accountValue; }
        }

        public DefaultPersonalAccount()
        {
            m_objectManagerParams = new ObjectManagerParams();
            m_objectManagerParams.connectionString = SmartClientSettings.ConnectionString;
            m_objectManagerParams.fileName = Mapper.FilePath("defaultPA.xml");
            m_objectManagerParams.isDownloadForced = SmartClientSettings.ForceComplexSettings;
            m_objectManagerParams.ProgressMessage = "Получение лицевого счета по умолчанию...";
        }

        /// <summary>
        /// Element 0 is the account value, element 1 its text, and elements from 2 on are the
        /// permitted codes. For example, {"10","Main","10","12"} builds "ACCOUNT = 10 OR ACCOUNT =
        /// 12 OR ", which the trim below cuts to "ACCOUNT = 10 OR ACCOUNT = 12".
        /// </summary>
        private void InitAccount(string[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data", "Для инициализации счета по умолчанию передано значение data == null");
            }
            m_accountValue = data[0];
            m_accountText = data[1];

            m_loadedAccountValue = m_accountValue;

            m_accountsFilter = "";

            for (int i = 2; i < data.Length; i++)
            {
                m_accountsFilter +=  String.Format("{0} = {1} OR ", m_accountField, data[i]);
            }

            if (m_accountsFilter != "")
            {
                // Removes the trailing " OR ", which is four characters long.
                m_accountsFilter = m_accountsFilter.Substring(0, m_accountsFilter.Length - 4);
            }
            else
            {
                ClientLogger.Error(String.Format("Сервис не вернул ни одного значения {0}для фильтрации справочника лицевых счетов", m_accountField));
                // With no codes, the filter combines two contradictory conditions on ACCOUNT, so
                // no account row can satisfy both.
                m_accountsFilter = String.Format("{0} = NULL AND {1} <> NULL", m_accountField, m_accountField);
            }
        }

        /// <summary>
        /// Returns null when loading fails or GetDictionaryWithProgress returns false; exceptions
        /// are logged with the filter used. The extra condition is ANDed with parentheses, "(A OR
        /// B) AND (C)", so the OR chain stays grouped.
        /// </summary>
        private Dictionary GetAccountsDictionary(string additionalFilter)
        {
            string filter = "";
            try
            {
                /// Формируем полный фильтр
                filter = m_accountsFilter;
                if (! Misc.IsStringEmpty(additionalFilter))
                {
                    filter = String.Format("({0}) AND ({1})", filter, additionalFilter);
                }

                /// Загружаем справочник лицевых счетов
                Dictionary accounts = new Dictionary("DICTIONARY_PERSONAL_ACCOUNT");
                // Field order matters: SelectAccount and SetAccount read Values[0] as the text and
                // Values[1] as the account value.
                accounts.FieldList = new string[] { m_textField, m_accountField };
                accounts.CustomFilter = filter;
                accounts.Filtered = true;
                if (accounts.GetDictionaryWithProgress())
                {
                    return accounts;
                }
            }
            catch (Exception ex)
            {
                ClientLogger.Error(String.Format("Ошибка загрузки справочника лицевых счетов фильтр {0}", filter), ex);
            }
            
            return null;
        }

        /// <summary>
        /// Returns true only when the dictionary yields values. If it fails to open, or Values
        /// stays null, the current account is left unchanged and false is returned.
        /// </summary>
        public bool SelectAccount()
        {
            Dictionary accDict = GetAccountsDictionary("");
            if (accDict == null)
            {
                MessageBox.Show("Ошибка открытия справочника лицевых счетов", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            /// Если нужно переделать справочник, то значения будут иметь другой порядок следования
            accDict.MarkerEnabled = false;
            accDict.Show();

            if (accDict.Values != null)
            {
                m_accountText = accDict.Values[0];
                m_accountValue = accDict.Values[1];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Empty input returns the current text unchanged. Otherwise the input is trimmed and its
        /// quotes are doubled before matching CACCOUNT, so "O'Neil " becomes CACCOUNT = 'O''Neil'.
        /// Exactly one match is taken directly; any other state falls back to SelectAccount. An
        /// empty string is returned on dictionary failure or when selection yields nothing.
        /// </summary>
        public string SetAccount(string newAccount)
        {
            if (Misc.IsStringEmpty(newAccount))
            {
                return Account;
            }

            Dictionary accDict = GetAccountsDictionary(String.Format("{0} = '{1}'", m_textField, newAccount.Trim().Replace("'", "''")));
            if (accDict == null)
            {
                ClientLogger.Debug("Получен не инициализированный справочник. Невозможно задать новое значение лицевого счета. Возвращаем пустую строку");
                return "";
            }

            if (accDict.State == DictionaryState.ONE_RECORD)
            {
                accDict.Prepare();

                m_accountText = accDict.Values[0];
                m_accountValue = accDict.Values[1];
                return Account;
            }
            else
            {
                if (SelectAccount())
                {
                    return Account;
                }
            }

            return "";
        }

        /// <summary>
        /// Received is subscribed before the request starts so the result can be caught. The modal
        /// form opens only if the asynchronous request started, and it is closed either in Received
        /// on failure or in SavingAccountCompleted.
        /// </summary>
        public void SaveToServer()
        {
            global::KSCommon.Services.ServiceWrapper wrapper = new global::KSCommon.Services.ServiceWrapper();
            wrapper.ServiceReceived += new global::KSCommon.Services.ServiceResivedHandler(Received);
            if (wrapper.GetServiceAsync(SmartClientSettings.ConnectionString))
            {
                m_form = new FormMessage("Сохранение", "Сохранение лицевого счета по умолчанию");
                m_form.ShowDialog();
            }
        }

        void Received(global::KSCommon.Services.ServerGetResult result)
        {
            // When no service was obtained, the result is stored in ManagerParams.Result and the
            // form is closed; Saved is not raised on this path.
            if (!result.Success || result.Service == null)
            {
                ManagerParams.Result = result;

                if (m_form != null && !m_form.IsDisposed)
                {
                    m_form.Close();
                    m_form = null;
                }
                return;
            }

            // The service is passed as the work argument; SavingAccount receives it through
            // e.Argument.
            Utils.StartToWork(SavingAccount, SavingAccountCompleted, result.Service);
        }

        private void SavingAccount(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                global::KSCommon.Services.KSSmartService service = e.Argument as global::KSCommon.Services.KSSmartService;
                // Sends the connection string, the previously loaded value and the newly chosen
                // value.
                global::KSCommon.Services.ServerResult result = service.SetDefaultAccount(m_objectManagerParams.connectionString, m_loadedAccountValue, m_accountValue);
                if (!result.Success)
                {
                    ClientLogger.Error("Ошибка на сервисе при сохранении лицевого счета по умолчанию. " + result.LogMessage);
                    e.Result = false;
                    return;
                }

                // After a successful save, the new value becomes the loaded value. The cache file
                // is deleted so GetFromFileCache does not return the old array.
                m_loadedAccountValue = m_accountValue;

                if (System.IO.File.Exists(m_objectManagerParams.fileName))
                {
                    System.IO.File.Delete(m_objectManagerParams.fileName);
                }

                e.Result = true;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка при сохранении лицевого счета по умолчанию", ex);
                e.Result = false;
            }
        }

        private void SavingAccountCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (m_form != null && !m_form.IsDisposed)
            {
                m_form.Close();
            }
            // SavingAccount sets e.Result to a bool on every path, including caught exceptions.
            bool result = (bool) e.Result;

            if (result)
            {
                OnSaved(OperationResult.Success);
            }
            else
            {
                OnSaved(OperationResult.Error);
            }
        }

        public event AsyncCompletedHandler Saved;

        /// <summary>
        /// Raises Saved with Success or Error only when a handler is attached.
        /// </summary>
        private void OnSaved(OperationResult result)
        {
            if (Saved != null)
            {
                Saved(this, result);
            }
        }

        public ObjectManagerParams ManagerParams
        {
            get { return m_objectManagerParams; }
        }

        /// <summary>
        /// Any failure returns null after logging, including a missing file or a null array,
        /// because InitAccount throws on null and that exception is caught here.
        /// </summary>
        public object GetFromFileCache()
        {
            ClientLogger.Debug(String.Format("Пытаемся загрузить лицевой счет по умолчанию из кэша [{0}].", m_objectManagerParams.fileName));
            try
            {
                string[] data = ObjectSerializer.Deserialize(m_objectManagerParams.fileName, typeof(string[])) as string[];
                InitAccount(data);
                return data;
            }
            catch (Exception ex)
            {
                ClientLogger.Error(String.Format("Ошибка при загрузке лицевого счета по умолчанию из кэша, возвращаем null [{0}].", m_objectManagerParams.fileName), ex);
            }
            return null;
        }

        /// <summary>
        /// A failure reported by the service returns null. Unlike the cache path, exceptions here
        /// are logged and rethrown to the caller.
        /// </summary>
        public object GetFromWebService(global::KSCommon.Services.KSSmartService service)
        {
            ClientLogger.Debug("Получаем значение лицевого счета по умолчанию через Web-сервис");
            try
            {
                global::KSCommon.Services.ServerResult result = service.GetDefaultAccount(m_objectManagerParams.connectionString);
                if (!result.Success)
                {
                    ClientLogger.Error("Ошибка на сервисе при получении лицевого счета по умолчанию. " + result.LogMessage);
                    return null;
                }

                // The result is read as a ServerQueryResult, and its Data is expected to be the
                // same string array layout that InitAccount parses.
                string[] data = (result as global::KSCommon.Services.ServerQueryResult).Data as string[];
                InitAccount(data);
                return data;
            }
            catch (Exception ex)
            {
                ClientLogger.Error("Ошибка загрузки лицевого счета по умолчанию через Web-сервис", ex);
                throw;
            }
        }
    }
}
