/*
 * Holds a login attempt's outcome: whether the web service was reachable and its error text, the
 * SQL connection result and its error text, and whether offline work is allowed. Every field is
 * read and written through a property without checks.
 */
namespace VALSANO.Web.SmartBudget.KSCommon
{
    public sealed class LoginResult {
        /// <summary>
        /// Reachability and offline permission stay false until a caller sets them.
        /// </summary>
        private bool m_webServiceAccessible = false;
        private string m_webServiceAccessErrorMessage;

        private SqlConnectResult m_sqlConnectResult;
        private string m_SqlConnectErrorMessage;

        private bool m_AllowOffline = false;

        public bool WebServiceAccessible
        {
            get { return m_webServiceAccessible; }
            set { m_webServiceAccessible = value; }
        }

        public string WebServiceAccessErrorMessage
        {
            get { return m_webServiceAccessErrorMessage; }
            set { m_webServiceAccessErrorMessage = value; }
        }

        public SqlConnectResult SqlConnectResult
        {
            get { return m_sqlConnectResult; }
            set { m_sqlConnectResult = value; }
        }

        public string SqlConnectErrorMessage
        {
            get { return m_SqlConnectErrorMessage; }
            set { m_SqlConnectErrorMessage = value; }
        }

        public bool AllowOffline
        {
            get { return m_AllowOffline; }
            set { m_AllowOffline = value; }
        }
    }
}
