/*
 * Reads and updates one deUsers row identified by deUserID. It passes the table and key names to
 * the modGlobal helpers, and their errors go to m_sError through ref arguments for errorMsg to
 * expose.
 */
using System.Collections;
using System.Xml;
using welraLia.deDataAccess;

namespace welraLia.valtaLio
{
    /// <summary>
    /// This object reads important properties information for the users in the database.
    /// </summary>
    public class deUser
    {
        private connectionType m_oConnType;
        private string m_userID = "";
        string m_connectString = "";
        string m_sError = "";

        /// <summary>
        /// Constructor to this object.
        /// </summary>
        /// <param name="databaseConnectString">Connect string to access the database.</param>
        /// <param name="userID">The unique id of the user in the database.</param>
        public deUser(string databaseConnectString, string userID)
        {
            m_connectString = databaseConnectString;
            m_userID = userID;
            m_oConnType = modGlobal.getConnectionType(databaseConnectString);
        }

        /// <summary>
        /// Returns false when the column is absent or null. "1" and "0" are rewritten to "True" and
        /// "False" so bool.Parse accepts them. Any other text, such as "yes", makes bool.Parse
        /// throw a FormatException.
        /// </summary>
        public bool isAdmin()
        {
            Hashtable props = this.getProperties(new string[] { "DEADMIN" });
            if (!props.ContainsKey("DEADMIN"))
            {
                return false;
            }
            if (props["DEADMIN"] == null)
            {
                return false;
            }
            if (props["DEADMIN"].ToString() == "1")
            {
                props["DEADMIN"] = "True";
            }
            if (props["DEADMIN"].ToString() == "0")
            {
                props["DEADMIN"] = "False";
            }
            bool isAdmin = bool.Parse(props["DEADMIN"].ToString());
            return isAdmin;
        }

        /// <summary>
        /// Reads only the named columns; the overload below reads the whole row.
        /// </summary>
        public Hashtable getProperties(params string[] properties)
        {
            return modGlobal.getProperties(m_connectString, m_userID, "deUserID", "deUsers", ref m_sError, properties);
        }

        public Hashtable getProperties()
        {
            return modGlobal.getProperties(m_connectString, m_userID, "deUserID", "deUsers", ref m_sError);
        }

        public string errorMsg
        {
            get { return m_sError; }
        }

        /// <summary>
        /// Writes the given name/value pairs to this user's row, and any failure text lands in
        /// errorMsg.
        /// </summary>
        public bool updateProperties(Hashtable oProps)
        {
            bool ret = modGlobal.updateProperties(m_connectString, m_userID, "deUserID", "deUsers", oProps, ref m_sError);
            return ret;
        }

        /// <summary>
        /// Serialises all of the row's properties under a root named deUser.
        /// </summary>
        public XmlDocument toXML()
        {
            return modGlobal.getXML("deUser", this.getProperties());
        }
    }
}
