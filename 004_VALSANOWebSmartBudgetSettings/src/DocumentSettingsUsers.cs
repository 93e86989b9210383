/*
 * Keeps a client-side map from user names to their UIDs, filled from the settings web service, and
 * shows the names in a WinForms combo box. LoadUsers records whether selects should be requested
 * as users and passes this object to SettingsManager, while LoadFromWebService rebuilds the map
 * from the packed rows. Init must then bind the combo, because SelectCurrentUser,
 * ComboIndexChanged and Invalidate all use it. The selected name is kept in m_currentUser, and
 * CurrentUid resolves it through the map.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using VALSANO.Web.SmartBudget.KSBase;
using VALSANO.Web.SmartBudget.KSCommon;
using KSCommon.Services;
using VALSANO.Web.SmartBudget.Interfaces;

namespace VALSANO.Web.SmartBudget.Settings
{
	public class DocumentSettingsUsers: IGetAbleObject
	{
		/// <summary>
		/// Empty means no user is chosen yet, and CurrentUid then returns the literal text "NULL"
		/// instead of a UID.
		/// </summary>
		private string m_currentUser = "";
		public string CurrentUid { get { return m_currentUser!="" ? m_usersList[m_currentUser] : "NULL"; } }

		/// <summary>
		/// The key is the user name shown in the combo and the value is that user's UID. The
		/// combo's names and the UIDs from GetUidArray both follow this dictionary's enumeration
		/// order.
		/// </summary>
		private readonly Dictionary<string,string> m_usersList;
		private readonly SettingsManagerParams m_managerParams;

		private ComboBox m_usersCombo;
		private bool m_getSelects;
		private bool m_loaded;
		public bool Loaded { get { return m_loaded; } }

		public DocumentSettingsUsers()
		{
			m_usersList=new Dictionary<string, string>();
			m_managerParams = DocumentSettingsCommon.CreateSettingsManagerParams();
		}

		public ServerResult LoadUsers(bool getSelectsAsUsers)
		{
			// Stored here because LoadFromWebService reads it when it requests the list.
			m_getSelects = getSelectsAsUsers;
			try
			{
				ClientLogger.Debug("Получаем список пользователей.");
				ServerResult result = SettingsManager.LoadSettingsObject(this);
				if (!result.Success)
					ClientLogger.Error("Ошибка на сервисе при получении списка пользователей." + result.LogMessage);
				return result;
			}
			catch (System.Exception e)
			{
				ClientLogger.Error("Ошибка получения списка пользователей.", e);
				return ServiceWrapper.GetResultObject(null, e);
			}
		}

        /// <summary>
        /// ВАЖНО!!! Этот метод использовать с осторожностью! Процедуре, которая загружает все списки,
        /// нужен список юзеров, но при этом LoadUsers надо делать после загрузки, и поэтому он выполняется
        /// отдельно. А отображение списков происходит в последнюю очередь, чтобы все было как положено.
        /// </summary>
        public void SelectCurrentUser()
        {
            int i = m_usersCombo.Items.IndexOf(SmartClientSettings.UserName);
            if (i >= 0) m_usersCombo.SelectedIndex = i;
        }

		public void ComboIndexChanged()
		{
			// Expects an item to be selected; the name, not the index, is kept so that CurrentUid
			// can look it up.
			m_currentUser = m_usersCombo.Items[m_usersCombo.SelectedIndex].ToString();
		}

		public void Init(ComboBox combo)
		{
			m_usersCombo = combo;
			// Items are rebuilt from the map on each call, and the first name becomes the current
			// user, so CurrentUid is valid straight after Init when the list is not empty.
			m_usersCombo.Items.Clear();
			foreach(KeyValuePair<string, string> pair in m_usersList)
				m_usersCombo.Items.Add(pair.Key);
			if(combo.Items.Count > 0)
			{
				m_usersCombo.SelectedIndex = 0;
				m_currentUser = m_usersCombo.Items[m_usersCombo.SelectedIndex].ToString();
			}
		}

		public string[] GetUidArray()
		{
			string[] result = new string[m_usersList.Count];
			int i = 0;
			foreach (KeyValuePair<string, string> user in m_usersList)
			{
				result[i] = user.Value;
				i++;
			}
			return result;
		}

		public string GetUidByUserName (string userName)
		{
			// An unknown name gives null rather than an exception.
			return m_usersList.ContainsKey(userName) ? m_usersList[userName] : null;
		}

		public void Invalidate()
		{
			m_usersCombo.Invalidate();
		}

		public ServerResult LoadDirect()
		{
			throw new System.Exception("The method or operation is not implemented.");
		}

		public ServerResult LoadFromWebService()
		{
			try
			{
				ServerGetResult result = ServiceWrapper.GetService(ManagerParams.connectionString);
				if (!result.Success) return result;
				ServerQueryResult queryResult = result.Service.GetUserList(ManagerParams.connectionString,m_getSelects);
				if(!queryResult.Success)
				{
					ClientLogger.Error(string.Format("Ошибка на сервисе при получении списка пользователей. {0}",queryResult.LogMessage));
					return queryResult;
				}
				string[][] userRows = Utils.UnPackData<string[][]>(queryResult.Data as byte[]);
				if (userRows == null)
				{
					ClientLogger.Error("Список пользователей == null.");
					queryResult.Success = false;
					queryResult.LogMessage = "Список пользователей == null.";
					queryResult.UserMessage = "Не определен список пользователей.";
					queryResult.Data = null;
					return queryResult;
				}
				// The map is cleared only after the rows unpack, so a failed request keeps the
				// previous list. Each row holds the name at index 0 and the UID at index 1. A
				// repeated name or a short row throws inside Add, and that error is returned
				// through the catch below.
				m_usersList.Clear();
				foreach (string[] userRow in userRows)
				{
					m_usersList.Add(userRow[0],userRow[1]);
				}
				// Success is true at this point, so Loaded becomes true once the map has been
				// rebuilt.
				m_loaded = queryResult.Success;
				return queryResult;
			}
			catch(System.Exception e)
			{
				ClientLogger.Error("Ошибка получения списка пользователей",e);
				return ServiceWrapper.GetResultObject(null,e);
			}
		}

		public SettingsManagerParams ManagerParams { get { return m_managerParams; } }
	}
}
