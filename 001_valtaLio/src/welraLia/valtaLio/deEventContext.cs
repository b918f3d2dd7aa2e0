using System.Collections;
using welraLia.deDataAccess;

namespace welraLia.valtaLio {
    /// <summary>
    /// Event context used to send and receive information to and from the decision engine.
    /// </summary>
    public class deEventContext
    {
        /// <summary>
        /// Fixed once from the connection string and used for the date expression in
        /// markEventProcessed.
        /// </summary>
        connectionType m_oConnType;
        #region Member Variables
        /// <summary>
        /// Member variable holding the eventID
        /// </summary>
        private string m_eventID = "";
        /// <summary>
        /// Member variable holding database connection string.
        /// </summary>
        private string m_connectString = "";
        /// <summary>
        /// Member variable holding the userID.
        /// </summary>
        private string m_userID = "";

        /// <summary>
        /// Written by getProperties and markEventProcessed.
        /// </summary>
        private string m_sError = "";
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor(s) for the deEventContext.
        /// </summary>
        /// <param name="eventID">EventID from the deEventPublishers.</param>
        /// <param name="databaseConnectString">ADO.NET formatted database connection string.</param>
        /// <param name="userID">User logged in.</param>
        public deEventContext(string eventID, string databaseConnectString, string userID)
        {
            m_connectString = databaseConnectString;
            m_eventID = eventID;
            m_userID = userID;
            m_oConnType = modGlobal.getConnectionType(m_connectString);
        }


        #endregion

        #region Getters/Setters

        /// <summary>
        /// Get the User ID.
        /// </summary>
        public string userID {
            get { return m_userID; }
        }

        /// <summary>
        /// Get the eventID.
        /// </summary>
        public string eventID {
            get { return m_eventID; }
        }
        /// <summary>
        /// Get the connection string.
        /// </summary>
        public string connectionString {
            get { return m_connectString; }
        }
        #endregion

        public Hashtable getProperties() {
            // Keys in the returned table are upper-cased column names.
            return modGlobal.getProperties(m_connectString, m_eventID, "eventID", "deEventPublisher", ref m_sError);
        }

        /// <summary>
        /// Get the deDesign API.
        /// </summary>
        public deDesign oDesign
        {
            // Each access builds a new instance, so nothing is shared between calls.
            get { return new deDesign(m_connectString, m_userID); }
        }
        /// <summary>
        /// Get the deRuntime API.
        /// </summary>
        public deRuntime oRuntime
        {
            get { return new deRuntime(m_connectString, m_userID); }
        }

        /// <summary>
        /// Get the event parameters for the publisher event.  These get stored to the deEventPublisher table.  If the
        /// event parameters can not be found then an empty hashtable is returned.
        /// </summary>
        /// <returns></returns>
        public Hashtable getEventParameters()
        {
            Hashtable oEventParms = new Hashtable();
            Hashtable eventProperties = getProperties();
            // Upper case because getProperties upper-cases column names.
            if (eventProperties.ContainsKey("EVENTPARMS"))
            {
                string xmlEventParms = eventProperties["EVENTPARMS"].ToString();
                oEventParms = modGlobal.xmlToHashTable(xmlEventParms);
            }
            return oEventParms;
        }

        /// <summary>
        /// Mark the event as processed by the either the engine or the custom error handler.
        /// </summary>
        /// <param name="oStatus">Event Status.</param>
        /// <param name="sErrorMsg">Error message, if any.</param>
        /// <returns>True or False</returns>
        public bool markEventProcessed(deEventServiceBus.eventStatus oStatus, string sErrorMsg)
        {
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            string sNewMessage = "";
            // The errors column changes only when the message has non-whitespace text; otherwise
            // the stored value stays.
            if (!string.IsNullOrWhiteSpace(sErrorMsg))
            {
                sNewMessage = string.Format(" ,errors='{0}'", modGlobal.sqlValue(sErrorMsg));
            }
            // The leading comma in sNewMessage joins errors onto the SET list. The status is
            // stored as the enum member's name.
            string sSQL = string.Format("UPDATE deEventPublisher SET eventStatus='{0}', eventProcessedDateTime={1} {2}  WHERE eventID='{3}'", oStatus.ToString(), modGlobal.getDateForDB(m_oConnType), sNewMessage, modGlobal.sqlValue(m_eventID));
            bool bSuccess = oDA.NonQuery(sSQL);
            if (!bSuccess)
            {
                m_sError = "Error marking the event processed: " + oDA.lastError;
            }
            oDA.Disconnect();
            return bSuccess;
        }
    }
}
