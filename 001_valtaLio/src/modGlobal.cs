using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using welraLia.deDataAccess;
using System.Data;

public class modGlobal {
    /// <summary>
    /// Update the XML for an entry in the deDefinitions table.  This is used to save a design.  The updatedBy field is updated
    /// as well as the updatedOn from the deDefinitions tables.  The updatedOn is calculated from the database engine we are working with.
    /// </summary>
    /// <param name="oDA">Open instance of the data access class.</param>
    /// <param name="sXML">New XML to save for the design.</param>
    /// <param name="updateFieldName">The name of the database field we are updating in the deDefinitions.</param>
    /// <param name="updatedBy">The user who is performing the design save.</param>
    /// <param name="keyFieldName">The name of the key field in the table.  It will be defID.</param>
    /// <param name="keyFieldValue">The value for the keyFieldName.  It will be the definition ID being saved.</param>
    /// <returns>True if it was saved, False if an error.</returns>
    public static bool updateDefinitionXML(clsDataAccess oDA, string sXML, string updateFieldName, string updatedBy, string keyFieldName, string keyFieldValue, string tableName, ref string lastError) {
        // Stays false when connType matches none of the three branches, so the method then reports
        // failure without running anything.
        bool bNonQuery = false;
        if (oDA.connType == clsDataAccess.connectionType.oleDB)    {
            System.Data.OleDb.OleDbCommand oCommand = new System.Data.OleDb.OleDbCommand();
            // OleDb binds parameters by position, so the XML is the single ? marker. updatedOn
            // takes the engine's date expression, chosen by getDateForDB from the connection
            // string text. updatedBy and the key value have their quotes doubled by sqlValue;
            // table and field names go in as given.
            oCommand.CommandText = string.Format("UPDATE {0} SET updatedBy='{1}', updatedOn={2}, {3}=? WHERE {4}='{5}'", tableName, sqlValue(updatedBy), getDateForDB(oDA.connectionString), updateFieldName, keyFieldName, sqlValue(keyFieldValue));
            System.Data.OleDb.OleDbParameter oParm = new System.Data.OleDb.OleDbParameter("parm1", System.Data.OleDb.OleDbType.LongVarChar);
            oParm.Value = sXML;
            oCommand.Parameters.Add(oParm);
            bNonQuery = oDA.NonQuery(ref oCommand);
        }
        if (oDA.connType == clsDataAccess.connectionType.sqlClient)
        {
            System.Data.SqlClient.SqlCommand oCommand = new System.Data.SqlClient.SqlCommand();
            // This branch uses GETDATE() directly instead of going through getDateForDB.
            oCommand.CommandText = string.Format("UPDATE {0} SET updatedBy='{1}', updatedOn={2}, {3}=@parm1 WHERE {4}='{5}'", tableName, sqlValue(updatedBy), "GETDATE()", updateFieldName, keyFieldName, sqlValue(keyFieldValue));
            System.Data.SqlClient.SqlParameter oParm = new System.Data.SqlClient.SqlParameter("parm1", System.Data.SqlDbType.NVarChar);
            oParm.Value = sXML;
            oCommand.Parameters.Add(oParm);
            bNonQuery = oDA.NonQuery(ref oCommand);
        }
        if (oDA.connType == clsDataAccess.connectionType.mySQLClient) {
            MySql.Data.MySqlClient.MySqlCommand oCommand = new MySql.Data.MySqlClient.MySqlCommand();
            // This branch uses NOW() directly instead of going through getDateForDB.
            oCommand.CommandText = string.Format("UPDATE {0} SET updatedBy='{1}', updatedOn={2}, {3}=@parm1 WHERE {4}='{5}'", tableName, sqlValue(updatedBy), "NOW()", updateFieldName, keyFieldName, sqlValue(keyFieldValue));
            MySql.Data.MySqlClient.MySqlParameter oParm = new MySql.Data.MySqlClient.MySqlParameter("parm1", MySql.Data.MySqlClient.MySqlDbType.LongText);
            oParm.Value = sXML;
            oCommand.Parameters.Add(oParm);
            bNonQuery = oDA.NonQuery(ref oCommand);
        }
        // Copied whether or not the update succeeded.
        lastError = oDA.lastError;
        return bNonQuery;
    }

    /// <summary>
    /// Update the XML for an entry in the deInstances table.  This is used to save an instance that is running or is terminated.
    /// The updatedOn is calculated from the database engine we are working with.
    /// </summary>
    /// <param name="oDA">Open instance of the data access class.</param>
    /// <param name="sXML">New XML to save for the instance.</param>
    /// <param name="updateFieldName">The name of the database field we are updating in the deInstances.. It will be instanceXML.</param>
    /// <param name="keyFieldName">The name of the key field in the table.  It will be instanceID.</param>
    /// <param name="keyFieldValue">The value for the keyFieldName.  It will be the instance ID being saved.</param>
    /// <returns>True if it was saved, False if an error.</returns>
    public static bool updateInstanceXML(clsDataAccess oDA, string sXML, string updateFieldName, string keyFieldName, string keyFieldValue, string tableName, ref string lastError) {
        // Same shape as updateDefinitionXML, but the updatedBy column is left untouched.
        bool bNonQuery = false;
        if (oDA.connType == clsDataAccess.connectionType.oleDB)    {
            System.Data.OleDb.OleDbCommand oCommand = new System.Data.OleDb.OleDbCommand();
            oCommand.CommandText = string.Format("UPDATE {0} SET updatedOn={1}, {2}=? WHERE {3}='{4}'", tableName, getDateForDB(oDA.connectionString), updateFieldName, keyFieldName, sqlValue(keyFieldValue));
            System.Data.OleDb.OleDbParameter oParm = new System.Data.OleDb.OleDbParameter("parm1", System.Data.OleDb.OleDbType.LongVarChar);
            oParm.Value = sXML;
            oCommand.Parameters.Add(oParm);
            bNonQuery = oDA.NonQuery(ref oCommand);
        }
        if (oDA.connType == clsDataAccess.connectionType.sqlClient)
        {
            System.Data.SqlClient.SqlCommand oCommand = new System.Data.SqlClient.SqlCommand();
            oCommand.CommandText = string.Format("UPDATE {0} SET updatedOn={1}, {2}=@parm1 WHERE {3}='{4}'", tableName, "GETDATE()", updateFieldName, keyFieldName, sqlValue(keyFieldValue));
            System.Data.SqlClient.SqlParameter oParm = new System.Data.SqlClient.SqlParameter("parm1", System.Data.SqlDbType.NVarChar);
            oParm.Value = sXML;
            oCommand.Parameters.Add(oParm);
            bNonQuery = oDA.NonQuery(ref oCommand);
        }
        if (oDA.connType == clsDataAccess.connectionType.mySQLClient)
        {
            MySql.Data.MySqlClient.MySqlCommand oCommand = new MySql.Data.MySqlClient.MySqlCommand();
            oCommand.CommandText = string.Format("UPDATE {0} SET updatedOn={1}, {2}=@parm1 WHERE {3}='{4}'", tableName, "NOW()", updateFieldName, keyFieldName, sqlValue(keyFieldValue));
            MySql.Data.MySqlClient.MySqlParameter oParm = new MySql.Data.MySqlClient.MySqlParameter("parm1", MySql.Data.MySqlClient.MySqlDbType.LongText);
            oParm.Value = sXML;
            oCommand.Parameters.Add(oParm);
            bNonQuery = oDA.NonQuery(ref oCommand);
        }
        lastError = oDA.lastError;
        return bNonQuery;
    }

    /// <summary>
    /// Get the string that represents a date/time in the right format for the connection type being used.
    /// </summary>
    /// <param name="connectString">ADO.NET connection string.</param>
    /// <returns>string representing a date/time value.</returns>
    public static string getDateForDB(string connectString) {
        return getDateForDB(getConnectionType(connectString));
    }

    /// <summary>
    /// Maps a connection type to the database's own current-time expression. Any other type gets a
    /// quoted literal from DateTime.Now.ToString(). That literal uses the application server's
    /// clock and current culture format, not the database's.
    /// </summary>
    public static string getDateForDB(connectionType oConnType) {
        if (oConnType == connectionType.SQL)
        {
            return "GETDATE()";
        }
        if (oConnType == connectionType.ORACLE)
        {
            return "SYSDATE";
        }
        if (oConnType == connectionType.MSACCESS || oConnType == connectionType.MySQL)
        {
            return "NOW()";
        }
        return string.Format("'{0}'", DateTime.Now.ToString());
    }

    /// <summary>
    /// Get the data access type based on the connection string passed in.
    /// </summary>
    /// <param name="connectString">Ado.net style connection string.</param>
    /// <returns>connectionType</returns>
    public static connectionType getConnectionType(string connectString) {
        // These are case-insensitive substring tests, checked in this order: sqloledb, oraoledb,
        // microsoft.ace, mysql. The first hit wins. A string with none of them falls through to
        // SQL. A null connectString throws.
        if (connectString.ToLower().Contains("sqloledb"))
        {
            return connectionType.SQL;
        }
        else
        {
            if (connectString.ToLower().Contains("oraoledb"))
            {
                return connectionType.ORACLE;
            }
            else
            {
                if (connectString.ToLower().Contains("microsoft.ace"))
                {
                    return connectionType.MSACCESS;
                }
                if (connectString.ToLower().Contains("mysql"))
                {
                    return connectionType.MySQL;
                }
                else
                {
                    //Default
                    return connectionType.SQL;
                }
            }
        }
    }

    /// <summary>
    /// Double the single quotes of a value so it can be placed inside a quoted SQL literal.
    /// </summary>
    /// <param name="sValue">Value to place in the SQL statement.</param>
    /// <returns>The escaped value, or an empty string for null.</returns>
    internal static string sqlValue(string sValue) {
        // Example: O'Brien becomes O''Brien. Null becomes an empty string, not NULL.
        return sValue == null ? "" : sValue.Replace("'", "''");
    }

    /// <summary>
    /// Adds one child element per entry, named by the key text with the value as inner text. A key
    /// that is not a valid XML name makes CreateElement throw, and a null value throws in ToString.
    /// Child order follows Hashtable enumeration, which is not defined.
    /// </summary>
    public static XmlDocument getXML(string rootElementName, Hashtable oProps)
    {
        XmlDocument oReturnXML = new XmlDocument();
        oReturnXML.LoadXml(string.Format("<{0}></{0}>", rootElementName));

        foreach (DictionaryEntry oEntry in oProps)
        {
            XmlElement oE = oReturnXML.CreateElement(oEntry.Key.ToString());
            oE.InnerText = oEntry.Value.ToString();
            oReturnXML.DocumentElement.AppendChild(oE);
        }
        return oReturnXML;
    }

    /// <summary>
    /// Reads every item element anywhere in the document, taking its key and value attributes. An
    /// empty string yields an empty table; a null string throws on Length. A later duplicate key
    /// overwrites an earlier one, and a missing attribute comes back as an empty string.
    /// </summary>
    public static Hashtable xmlToHashTable(string sXML) {
        if (sXML.Length == 0) {
            sXML = "<hashtable/>";
        }
        Hashtable oReturn = new Hashtable();
        XmlDocument oXmlDoc = new XmlDocument();
        oXmlDoc.LoadXml(sXML);
        XmlNodeList oNodes = oXmlDoc.SelectNodes("//item");
        foreach (XmlElement oNode in oNodes)
        {
            oReturn[oNode.GetAttribute("key")] = oNode.GetAttribute("value");
        }
        return oReturn;
    }

    public static string hashtableToXML(Hashtable oDic) {
        // Returns the bare root for an empty table, which xmlToHashTable reads back as an empty
        // table.
        if (oDic.Count == 0) {
            return "<hashtable/>";
        }
        XmlDocument oReturnXML = new XmlDocument();
        oReturnXML.LoadXml("<hashtable/>");
        foreach (DictionaryEntry oEntry in oDic)
        {
            XmlElement oE = oReturnXML.CreateElement("item");
            oE.SetAttribute("key", oEntry.Key.ToString());
            // Keys and values are stored as attribute text, so a round trip through xmlToHashTable
            // returns strings only.
            oE.SetAttribute("value", oEntry.Value.ToString());
            oReturnXML.DocumentElement.AppendChild(oE);
        }
        return oReturnXML.OuterXml;
    }
    /// <summary>
    /// The variables text is pipe-separated entries, and only the part before the first colon is
    /// kept. Example: "a:int|b:string" gives keys a and b, both with empty values. Empty text gives
    /// one empty-string key. Only the first matching start figure is read.
    /// </summary>
    public static Hashtable getStartupVariables(string sXML) {
        Hashtable oReturn = new Hashtable();
        XmlDocument oXmlDoc = new XmlDocument();
        oXmlDoc.LoadXml(sXML);
        XmlElement oVariablesNode = oXmlDoc.SelectSingleNode("//figure[@type='start']/properties/property[@name='variables']") as XmlElement;
        if (oVariablesNode != null)
        {
            string sText = oVariablesNode.InnerText;
            string[] sVariables = sText.Split('|');
            foreach (string sVariable in sVariables)
            {
                string[] vars = sVariable.Split(':');
                oReturn[vars[0]] = "";
            }
        }
        return oReturn;
    }

    /// <summary>
    /// Returns true with the existing ID when the external name is already present. Otherwise it
    /// inserts a new GUID with empty full name and email. sErrorMsg is set only when the insert
    /// throws.
    /// </summary>
    public static bool createUserIfNotExist(string connectString, string externalUserIdentification, ref string deUserID, ref string sErrorMsg) {
        clsDataAccess oDA = new clsDataAccess(connectString, true);
        System.Data.DataTable dt = oDA.GetDataTable(string.Format("SELECT deUserID FROM deUsers WHERE deExternalUserName='{0}'", sqlValue(externalUserIdentification)));
        if (dt != null && dt.Rows.Count > 0)
        {
            // DataTable column lookup falls back to a case-insensitive match, so DEUSERID finds
            // deUserID.
            deUserID = dt.Rows[0]["DEUSERID"].ToString();
            oDA.Disconnect();
            return true;
        }
        deUserID = Guid.NewGuid().ToString();
        bool isSuccess = true;
        oDA.Connect(connectString);
        try
        {
            isSuccess = oDA.NonQuery(string.Format("INSERT INTO deUsers(deUserID, deExternalUserName, deExternalUserFullName, deEmail) VALUES('{0}','{1}','', '')", deUserID, sqlValue(externalUserIdentification)));
        }
        catch (Exception eX)
        {
            isSuccess = false;
            sErrorMsg = eX.Message + " " + eX.StackTrace;
            oDA.Disconnect();
        }
        oDA.Disconnect();
        return isSuccess;
    }

    /// <summary>
    /// Get a hashtable back from the specific database table based on the id and name of the id (key) field.
    /// </summary>
    /// <param name="connectString">database connection string.</param>
    /// <param name="id">ID to get from the table.</param>
    /// <param name="idName">Name of the key field.</param>
    /// <param name="tableName">Table Name</param>
    /// <param name="sError">Reference variable for any error.</param>
    /// <returns>Hashtable of the property values from the database table.</returns>
    public static Hashtable getProperties(string connectString, string id, string idName, string tableName, ref string sError, params string[] fieldNames) {
        // With no field names every column is selected; given names are joined with commas
        // unchanged.
        string stringDelimitedFieldNames = "*";
        if (fieldNames != null && fieldNames.Length > 0)
        {
            //Good delimited list of field names.
            stringDelimitedFieldNames = string.Join(",", fieldNames);
        }

        Hashtable oData = new Hashtable();
        try
        {
            clsDataAccess oDA = new clsDataAccess(connectString, true);
            System.Data.DataTable dt = oDA.GetDataTable(string.Format("SELECT {0} FROM {1} WHERE {2}='{3}'", stringDelimitedFieldNames, tableName, idName, sqlValue(id)));
            // Only the first row is read. Keys are upper-cased column names, and DBNull becomes an
            // empty string. No matching row gives an empty table and leaves sError unchanged.
            if (dt.Rows.Count > 0)
            {
                for (int x = 0, n = dt.Columns.Count; x < n; x++)
                {
                    string sColName = dt.Columns[x].ColumnName.ToUpper();
                    oData[sColName] = dt.Rows[0][x].ToString();
                }
            }
            oDA.Disconnect();
        }
        catch(Exception eX) {
            sError = eX.Message + " " + eX.StackTrace;
        }
        return oData;
    }
    /// <summary>
    /// A call with exactly five arguments binds to this overload rather than the params one.
    /// </summary>
    public static Hashtable getProperties(string connectString, string id, string idName, string tableName, ref string sError) {
        Hashtable oData = new Hashtable();
        try {
            clsDataAccess oDA = new clsDataAccess(connectString, true);
            System.Data.DataTable dt = oDA.GetDataTable(string.Format("SELECT * FROM {0} WHERE {1}='{2}'", tableName, idName, sqlValue(id)));
            if (dt.Rows.Count > 0) {
                for (int x = 0, n = dt.Columns.Count; x < n; x++) {
                    string sColName = dt.Columns[x].ColumnName.ToUpper();
                    oData[sColName] = dt.Rows[0][x].ToString();
                }
            }
            oDA.Disconnect();
        }
        catch (Exception eX) {
            sError = eX.Message + " " + eX.StackTrace;
        }
        return oData;
    }

    /// <summary>
    /// An empty table returns false without touching the database or sError.
    /// </summary>
    public static bool updateProperties(string connectString, string id, string idName, string tableName, Hashtable oProps, ref string sError) {
        try {
            if (oProps.Count == 0) {
                return false;
            }
            clsDataAccess oDA = new clsDataAccess(connectString, true);
            string sSQL = string.Format("UPDATE {0} SET ", tableName);
            foreach (DictionaryEntry oEntry in oProps) {
                string sKey = oEntry.Key.ToString().ToLower();
                // The match runs on the lower-cased key, so any key containing "date" is written
                // unquoted. This lets the value be an expression such as GETDATE() from
                // getDateForDB. All other values are quoted with their quotes doubled.
                if (sKey.Contains("date") || sKey == "updatedon" || sKey == "createdon") {
                    sSQL += string.Format("{0}={1},", oEntry.Key.ToString(), oEntry.Value.ToString().Replace("'", "''")); 
                } else {
                    sSQL += string.Format("{0}='{1}',", oEntry.Key.ToString(), oEntry.Value.ToString().Replace("'", "''"));
                }
            }
            // Drops the trailing comma left by the loop, e.g. "SET a='1',b='2'," becomes "SET
            // a='1',b='2'".
            sSQL = sSQL.Remove(sSQL.Length - 1, 1);
            sSQL += string.Format(" WHERE {0}='{1}'", idName, sqlValue(id));
            bool bSuccess = oDA.NonQuery(sSQL);
            oDA.Disconnect();
            return bSuccess;
        }
        catch(Exception eX) {
            sError = eX.Message + " " + eX.StackTrace;
            return false;
        }
    }

    /// <summary>
    /// Deletes every descendant instance of sInstanceID, along with its engine alerts and tasks;
    /// the instance itself is not deleted. Child IDs are collected into a Hashtable first so each
    /// one is handled once.
    /// </summary>
    public static void removeSubWorkflowInstances(string sInstanceID, string connectString)
    {
        clsDataAccess oDA = new clsDataAccess(connectString, true);
        string sSQL = string.Format("SELECT instanceID FROM deInstances WHERE parentInstanceID='{0}'", sqlValue(sInstanceID));
        DataTable dt = oDA.GetDataTable(sSQL);
        Hashtable oInstanceIDs = new Hashtable();
        foreach (DataRow oRow in dt.Rows)
        {
            oInstanceIDs[oRow["INSTANCEID"].ToString()] = "";
        }
        if (oInstanceIDs.Count == 0)
        {
            return;
        }
        //Remove the instances.
        oDA.Connect(connectString);
        foreach (DictionaryEntry oE in oInstanceIDs)
        {
            //Delete from the instances table.
            oDA.NonQuery(string.Format("DELETE FROM deInstances WHERE instanceID='{0}'", sqlValue(oE.Key.ToString())));
            oDA.NonQuery(string.Format("DELETE FROM deEngineAlerts WHERE instanceID='{0}'", sqlValue(oE.Key.ToString())));
            oDA.NonQuery(string.Format("DELETE FROM deTasks WHERE deInstanceID='{0}'", sqlValue(oE.Key.ToString())));
            // Removing the child row first does not hide its own children, because the recursive
            // query matches the grandchildren's parentInstanceID.
            removeSubWorkflowInstances(oE.Key.ToString(), connectString);
        }
        oDA.Disconnect();
    }
}
