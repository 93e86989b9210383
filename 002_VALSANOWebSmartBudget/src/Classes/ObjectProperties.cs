/*
 * Mutable holder for a link, a code and a name; each property reads and writes its own field with
 * no checks, so null is kept as given.
 */
namespace VALSANO.Web.SmartBudget.Classes
{
    public class ObjectProperties
    {
        private string m_link;
        private string m_code;
        private string m_name;

        public string Link
        {
            get { return m_link; }
            set { m_link = value; }
        }

        public string Code
        {
            get { return m_code; }
            set { m_code = value; }
        }

        public string Name
        {
            get { return m_name;}
            set { m_name = value; }
        }
    }
}
