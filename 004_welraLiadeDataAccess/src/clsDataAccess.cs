using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;

namespace welraLia.deDataAccess
{
    /// <summary>
    /// Wraps one open connection, plus at most one transaction, for whichever of OLE DB, SqlClient
    /// or MySQL the connection string selects. Every command method works on that connection and
    /// joins the transaction while one is open.
    /// </summary>
    public class clsDataAccess
    {
        #region Private Links

        // Define underlying connection and transaction types
        private OleDbConnection oleDBConn;
        private SqlConnection sqlDBConn;
        private MySqlConnection mySqlDBConn;

        private OleDbTransaction oleDBTrans;
        private SqlTransaction sqlTrans;
        private MySqlTransaction mySqlTrans;

        private bool m_setFieldNamesToUpper;
        
        public enum connectionType
        {
            oleDB,
            sqlClient,
            mySQLClient
        };

        private connectionType m_connType;

        #endregion
        #region Public Property Links

        private string m_connectionString = "";
        private string m_lastError = "";


        /// <summary>
        /// Resolved once per instance from the assembly's CodeBase URI. writeError builds the log
        /// location from this path.
        /// </summary>
        private string m_sPath = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

        #endregion
        #region Constructors

        public clsDataAccess()
        {
            
        }
        /// <summary>
        /// Requires an open connection of the current type. A second call before commit or rollback
        /// replaces the stored transaction object.
        /// </summary>
        public void beginTransaction()
        {
            if (m_connType == connectionType.oleDB)
            {
                oleDBTrans = oleDBConn.BeginTransaction();
            }
            if (m_connType == connectionType.sqlClient)
            {
                sqlTrans = sqlDBConn.BeginTransaction();
            }
            if (m_connType == connectionType.mySQLClient)
            {
                mySqlTrans = mySqlDBConn.BeginTransaction();
            }
        }

        /// <summary>
        /// Does nothing when no transaction is open. Clearing the field afterwards makes later
        /// commands run outside a transaction.
        /// </summary>
        public void commitTransaction()
        {
            
            if (m_connType == connectionType.oleDB && oleDBTrans != null)
            {
                oleDBTrans.Commit();
                oleDBTrans = null;
            }
            if (m_connType == connectionType.sqlClient && sqlTrans != null)
            {
                sqlTrans.Commit();
                sqlTrans = null;
            }
            if (m_connType == connectionType.mySQLClient && mySqlTrans != null)
            {
                mySqlTrans.Commit();
                mySqlTrans = null;
            }
            
        }

        /// <summary>
        /// Does nothing when no transaction is open. Clearing the field lets a new transaction be
        /// started.
        /// </summary>
        public void rollbackTransaction()
        {
            if (m_connType == connectionType.oleDB && oleDBTrans != null)
            {
                oleDBTrans.Rollback();
                oleDBTrans = null;
            }
            if (m_connType == connectionType.sqlClient && sqlTrans != null)
            {
                sqlTrans.Rollback();
                sqlTrans = null;
            }
            if (m_connType == connectionType.mySQLClient && mySqlTrans != null)
            {
                mySqlTrans.Rollback();
                mySqlTrans = null;
            }
        }

        public connectionType connType { get { return m_connType; } }

        /// <summary>
        /// Constructs class connecting to internal data source based on the connection string
        /// </summary>
        /// <param name="ConnectionString">Connection string to internal data source</param>
        public clsDataAccess(string ConnectionString)
        {
            // This constructor leaves m_connType at its default of oleDB unless Connect finds
            // "provider" or "attachdbfilename" in the string.
            Connect(ConnectionString);
        }

        private connectionType getConnectionType(ref string connectionString)
        {
            // Tests run in order and the first match wins. Any string that mentions "oledb" is OLE
            // DB, even if it also names another client, and a string that matches nothing falls
            // back to OLE DB.
            if (connectionString.ToLower().Contains("oledb"))
                return connectionType.oleDB;

            // An AttachDbFilename string is taken as SqlClient without calling removeProvider, so
            // any Provider entry stays in the string passed to SqlConnection.
            if (connectionString.ToLower().Contains("attachdbfilename"))  // if we attach to the database it must be a file
            {
                return connectionType.sqlClient;
            }
            // Checked before "sqlclient" because "mysqlclient" also contains "sqlclient". Swapping
            // the two tests would send every MySQL string to SqlConnection.
            if (connectionString.ToLower().Contains("mysqlclient"))
            {
                // you need to take out the data provider.
                connectionString = removeProvider(connectionString);
                return connectionType.mySQLClient;

            
            }
            if (connectionString.ToLower().Contains("sqlclient"))
            {
                // you need to take out the data provider.
                connectionString = removeProvider(connectionString);
                return connectionType.sqlClient;
            }

            return connectionType.oleDB;
        }

        /// <summary>
        /// Strip out provider from conectionstring
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns>text without provider</returns>
        private string removeProvider(string connectionString)
        {
            if (!connectionString.ToLower().Contains("provider"))
                return connectionString;

            int pIndex = connectionString.ToLower().IndexOf("provider");
            // The search starts after pIndex, so only the semicolon that ends the Provider entry
            // is found. For "Provider=X;Server=s", pIndex is 0 and the semicolon is at 10, so
            // Remove(0, 11) leaves "Server=s".
            int nextSemiColon = connectionString.IndexOf(";", pIndex + 1);
            // With no semicolon after Provider, the entry is the last one and everything from
            // pIndex to the end is cut off.
            if (nextSemiColon < 0)
                return connectionString.Remove(pIndex);
            connectionString = connectionString.Remove(pIndex, nextSemiColon - pIndex + 1);
            return connectionString;
            
        }
        /// <summary>
        /// Returns the underlying connection string
        /// </summary>
        public string connectionString
        {
            get
            {
                return m_connectionString;
            }
        }

        /// <summary>
        /// Constructs class connecting to Internal Data Source and also sets the flag to set field names to ToUpper().
        /// </summary>
        /// <param name="ConnectionString">Connection string to internal data source</param>
        /// <param name="bSetFieldNameToUpper">Value for setFieldNameToUpper in the class</param>
        public clsDataAccess(string ConnectionString, bool bSetFieldNameToUpper)
        {
            
            // The type is resolved here so a string without "provider" can still select a client.
            // removeProvider has already stripped the provider entry, so Connect will not resolve
            // it a second time.
            m_connType= getConnectionType(ref ConnectionString);
            Connect(ConnectionString);
            // The flag is set only after Connect. It affects later queries, not the connection
            // itself.
            m_setFieldNamesToUpper = bSetFieldNameToUpper;
        }

        /// <summary>
        /// Connect to data underlying source
        /// </summary>
        /// <param name="ConnectionString"></param>
        /// <returns></returns>
        public Boolean Connect(string ConnectionString)
        {
            // The type is only re-detected when the string still carries a Provider or
            // AttachDbFilename entry. Otherwise the type already set on this instance is kept.
            if (ConnectionString.ToLower().Contains("provider") || ConnectionString.ToLower().Contains("attachdbfilename"))
                m_connType = getConnectionType(ref ConnectionString);

            try
            {
                // The stored string is the one after any provider entry has been removed, so
                // connectionString may differ from what the caller passed.
                m_connectionString = ConnectionString;
                if (m_connType == connectionType.oleDB)
                {
                    oleDBConn = new OleDbConnection(m_connectionString);
                    oleDBConn.Open();
                }
                if (m_connType == connectionType.sqlClient)
                {
                    sqlDBConn = new SqlConnection(m_connectionString);
                    sqlDBConn.Open();
                }
                if (m_connType == connectionType.mySQLClient)
                {
                    mySqlDBConn = new MySqlConnection(m_connectionString);
                    mySqlDBConn.Open();
                }
                return true;
            }
            catch (Exception e)
            {
                // A failed open is reported through the return value and lastError, which holds
                // only the message here. The constructors ignore that result, so callers check
                // lastError after constructing.
                m_lastError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns Internal Data Source Version
        /// </summary>
        public string getDatabaseVersion
        {
            get 
            {
                if (m_connType == connectionType.oleDB)
                {
                    // An empty string means no connection object exists for the current type,
                    // either because Connect failed before creating it or because none was ever
                    // made.
                    if (oleDBConn == null) return "";
                    return oleDBConn.ServerVersion;
                }
                if (m_connType == connectionType.sqlClient)
                {
                    if (sqlDBConn == null) return "";
                    return sqlDBConn.ServerVersion;
                }
                if (m_connType == connectionType.mySQLClient)
                {
                    if (mySqlDBConn == null) return "";
                    return mySqlDBConn.ServerVersion;
                }
                return ""; 
            }
        }

        /// <summary>
        /// Gets the database name of the database this class is connected to
        /// </summary>
        public string database
        {
            get 
            {
                if (m_connType == connectionType.oleDB)
                {
                    if (oleDBConn == null) return "";
                    return oleDBConn.Database;
                }
                if (m_connType == connectionType.sqlClient)
                {
                    if (sqlDBConn == null) return "";
                    return sqlDBConn.Database;
                }
                if (m_connType == connectionType.mySQLClient)
                {
                    if (mySqlDBConn == null) return "";
                    return mySqlDBConn.Database;
                }
                return ""; 
            }
        }

        /// <summary>
        /// Disconnect the underlying connection from its data source
        /// </summary>
        public void Disconnect()
        {
            // Assumes a connection was created for the current type. The connection object is left
            // in place but cannot be reused after Dispose.
            if (m_connType == connectionType.oleDB)
            {
                oleDBConn.Close();
                oleDBConn.Dispose();
            }
            if (m_connType == connectionType.sqlClient)
            {
                sqlDBConn.Close();
                sqlDBConn.Dispose();
            }
            if (m_connType == connectionType.mySQLClient)
            {
                mySqlDBConn.Close();
                mySqlDBConn.Dispose();

            }
        }

        /// <summary>
        /// Gets last error message
        /// </summary>
        public string lastError
        {
            get { return m_lastError; }
        }

        /// <summary>
        /// Gets/Sets whether field name should be converted to upper case
        /// </summary>
        public bool setFieldNamesToUpper
        {
            get
            {
                return m_setFieldNamesToUpper;
            }
            set
            {
                m_setFieldNamesToUpper = value;
            }
        }
        #endregion

        #region ExecuteSQL Methods
        /// <summary>
        /// Executes a nonquery query without returning the number of records affected.
        /// </summary>
        /// <param name="CommandText">sql string</param>
        /// <returns>Return True or False</returns>
        public Boolean NonQuery(string CommandText)
        {
            int RecordCount = 0;
            return NonQuery(CommandText, out RecordCount);
        }

        /// <summary>
        /// Executes a nonquery query returning the number of records affected. 
        /// (Use DELETE / UPDATE / INSERT commands and method returns the number of record affected. SELECT will return -1)
        /// </summary>
        /// <param name="CommandText">Query to execute</param>
        /// <param name="recordCount">Number of records affected by 'Update'</param>
        /// <returns>Return True or False. Check LastError Property for error details</returns>
        public Boolean NonQuery(string CommandText, out int recordCount)
        {
            if (m_connType == connectionType.oleDB)
            {
                OleDbCommand oSqlComm = new OleDbCommand();
                oSqlComm.Connection = oleDBConn;
                oSqlComm.CommandType = CommandType.Text;
                oSqlComm.CommandText = CommandText;
                oSqlComm.Transaction = oleDBTrans;
                try
                {
                    recordCount = oSqlComm.ExecuteNonQuery();
                    return true;
                }
                catch (Exception e)
                {
                    // Unlike Connect, the command methods append the stack trace to lastError and
                    // also write the entry to the log file before rethrowing.
                    m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                    writeError(e, "NonQuery");
                    throw e;
                }
            }
            else if (m_connType == connectionType.sqlClient)
            {
                SqlCommand oSqlComm = new SqlCommand();
                oSqlComm.Connection = sqlDBConn;
                oSqlComm.CommandType = CommandType.Text;
                oSqlComm.CommandText = CommandText;
                oSqlComm.Transaction = sqlTrans;
                try
                {
                    recordCount = oSqlComm.ExecuteNonQuery();
                    return true;
                }
                catch (Exception e)
                {
                    m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                    writeError(e, "NonQuery");
                    throw e;
                }
            }
            else if (m_connType == connectionType.mySQLClient)
            {
                MySqlCommand oSqlComm = new MySqlCommand();
                oSqlComm.Connection = mySqlDBConn;
                oSqlComm.CommandType = CommandType.Text;
                oSqlComm.CommandText = CommandText;
                oSqlComm.Transaction = mySqlTrans;
                try
                {
                    recordCount = oSqlComm.ExecuteNonQuery();
                    return true;
                }
                catch (Exception e)
                {
                    m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                    writeError(e, "NonQuery");
                    throw e;
                }
            }
            else
            {
                // recordCount is an out parameter and must be assigned on every path.
                recordCount = -1;
                return false;
            }
        }

        /// <summary>
        /// Executes the SqlCommand query. 
        /// (Use DELETE / UPDATE / INSERT commands)
        /// </summary>
        /// <param name="oSqlComm">SqlCommand query to use</param>
        /// <returns>Return True or False. Check LastError Property for error details</returns>
        public Boolean NonQuery(ref SqlCommand oSqlComm)
        {
            int recordsAffected;
            return NonQuery(ref oSqlComm, out recordsAffected);
        }

        /// <summary>
        /// Executes the SqlCommand query returning the number of records affected. 
        /// (Use DELETE / UPDATE / INSERT commands and method returns the number of record affected. SELECT will return -1)
        /// </summary>
        /// <param name="oSqlComm">SqlCommand query to use</param>
        /// <param name="recordCount">forwards the record count of the command</param>
        /// <returns>Return True or False. Check LastError Property for error details</returns>
        public Boolean NonQuery(ref SqlCommand oSqlComm, out int recordCount)
        {

            // Always binds to the SqlClient connection, whatever m_connType is. The caller's
            // CommandType and CommandText are left as supplied.
            oSqlComm.Connection = sqlDBConn;
            oSqlComm.Transaction = sqlTrans;
            try
            {
                recordCount = oSqlComm.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "NonQuery");
                throw e;
            }
        }

        public Boolean NonQuery(ref MySqlCommand oSqlComm)
        {
            int recordsAffected;
            return NonQuery(ref oSqlComm, out recordsAffected);
        }

        public Boolean NonQuery(ref MySqlCommand oSqlComm, out int recordCount)
        {

            // Always binds to the MySQL connection, whatever m_connType is.
            oSqlComm.Connection = mySqlDBConn;
            oSqlComm.Transaction = mySqlTrans;
            try
            {
                recordCount = oSqlComm.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "NonQuery");
                throw e;
            }
        }

        /// <summary>
        /// Executes the OleDbCommand query. 
        /// (Use DELETE / UPDATE / INSERT commands)
        /// </summary>
        /// <param name="oSqlComm">OleDbCommand query to use</param>
        /// <returns>Return True or False. Check LastError Property for error details</returns>
        public Boolean NonQuery(ref OleDbCommand oSqlComm)
        {
            int recordsAffected;
            return NonQuery(ref oSqlComm, out recordsAffected);
        }
        /// <summary>
        ///  Executes the OleDbCommand query returning the number of records affected. 
        /// (Use DELETE / UPDATE / INSERT commands and method returns the number of record affected. SELECT will return -1)
        /// </summary>
        /// <param name="oSqlComm">OleDbCommand query to use</param>
        /// <param name="recordCount">forwards the record count of the command</param>
        /// <returns>Return True or False. Check LastError Property for error details</returns>
        public Boolean NonQuery(ref OleDbCommand oSqlComm, out int recordCount)
        {
            
            // Always binds to the OLE DB connection, whatever m_connType is.
            oSqlComm.Connection = oleDBConn;
            oSqlComm.Transaction = oleDBTrans;
            try
            {
                
                recordCount = oSqlComm.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "NonQuery");
                throw e;
            }
        }

        /// <summary>
        /// Executes a non sql stored procedure using the passed SqlCommand paramter with no return value.
        /// </summary>
        /// <param name="SPName">SP Name</param>
        /// <param name="oSqlComm">SqlCommand with parameters included</param>
        /// <returns>Method will return True or False. Check LastError property for any errors</returns>
        public Boolean NonQuery(string SPName, ref SqlCommand oSqlComm)
        {
            // Overwrites the caller's CommandType and CommandText. Only the parameters on oSqlComm
            // are kept.
            oSqlComm.Connection = sqlDBConn;
            oSqlComm.CommandType = CommandType.StoredProcedure;
            oSqlComm.CommandText = SPName;
            oSqlComm.Transaction = sqlTrans;
            try
            {
                oSqlComm.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "NonQuery");
                throw e;
            }

        }

        /// <summary>
        /// Executes a non sql stored procedure using the passed OleDbCommand paramter with no return value.
        /// </summary>
        /// <param name="SPName">SP Name</param>
        /// <param name="oSqlComm">OleDbCommand with parameters included</param>
        /// <returns>Method will return True or False. Check LastError property for any errors</returns>
        public Boolean NonQuery(string SPName, ref OleDbCommand oSqlComm)
        {
            oSqlComm.Connection = oleDBConn;
            oSqlComm.CommandType = CommandType.StoredProcedure;
            oSqlComm.CommandText = SPName;
            oSqlComm.Transaction = oleDBTrans;
            try
            {
                oSqlComm.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "NonQuery");
                throw e;
            }

        }

        public Boolean NonQuery(string SPName, ref MySqlCommand oSqlComm)
        {
            oSqlComm.Connection = mySqlDBConn;
            oSqlComm.CommandType = CommandType.StoredProcedure;
            oSqlComm.CommandText = SPName;
            oSqlComm.Transaction = mySqlTrans;
            try
            {
                oSqlComm.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "NonQuery");
                throw e;
            }

        }

        /// <summary>
        /// This executes a Scalar query on the underlying connection. This returns the first column of the first row in the result set.
        /// </summary>
        /// <param name="sql">Sql query to use</param>
        /// <returns>Return the object returned. Method will return null if an error occurs. Check the LastError Property.</returns>
        public Object GetScalarValue(string sql)
        {
            // Stays null when the query fails, and also when the result set has no rows. A NULL
            // value in the first cell comes back as DBNull.Value. Errors are logged, not thrown.
            object val = null;
            if (m_connType == connectionType.oleDB)
            {
                try
                {
                    OleDbCommand oSqlComm = new OleDbCommand(sql, oleDBConn);
                    oSqlComm.CommandType = CommandType.Text;
                    oSqlComm.Transaction = oleDBTrans;
                    val = oSqlComm.ExecuteScalar();
                }
                catch (Exception e)
                {
                    this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                    writeError(e, "GetScalarValue");
                }
            }
            if (m_connType == connectionType.sqlClient)
            {
                try
                {
                    SqlCommand oSqlComm = new SqlCommand(sql, sqlDBConn);
                    oSqlComm.CommandType = CommandType.Text;
                    oSqlComm.Transaction = sqlTrans;
                    val = oSqlComm.ExecuteScalar();
                }
                catch (Exception e)
                {
                    this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                    writeError(e, "GetScalarValue");
                }
            }
            if (m_connType == connectionType.mySQLClient)
            {
                try
                {
                    MySqlCommand oSqlComm = new MySqlCommand(sql, mySqlDBConn);
                    oSqlComm.CommandType = CommandType.Text;
                    oSqlComm.Transaction = mySqlTrans;
                    val = oSqlComm.ExecuteScalar();
                }
                catch (Exception e)
                {
                    this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                    writeError(e, "GetScalarValue");
                }
            }
            return val;
        }

        /// <summary>
        /// Executes a sql query and returns the OleDbDataReader to allow stream access to the SQL results
        /// </summary>
        /// <param name="sql">Sql Query to execute</param>
        /// <returns>Returns a OleDbDataReader with the results of the query. Method will return null if an error occurs. Check the LastError Property.</returns>
        [Obsolete]
        public OleDbDataReader GetSqlDataReader(string sql)
        {
            OleDbDataReader dr = null;
            // This reader is not enlisted in an open OLE DB transaction. The caller must close it.
            OleDbCommand oSqlComm = new OleDbCommand(sql, oleDBConn);
            oSqlComm.CommandType = CommandType.Text;
            try
            {
                dr = oSqlComm.ExecuteReader();
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetSqlDataReader");
            }
            return dr;
        }

        /// <summary>
        /// Executes stored procedure that returns a result set that can be read as streams 
        /// </summary>
        /// <param name="SPName">SP Name</param>
        /// <param name="oSqlComm">OleDbCommand with Parameters supplied</param>
        /// <returns>Returns OleDbDataReader. Method will return null if an error occurs check the LastError property for any errors</returns>
        [Obsolete]
        public OleDbDataReader GetSqlDataReader(string SPName, ref OleDbCommand oSqlComm)
        {
            OleDbDataReader dr = null;
            oSqlComm.Connection = oleDBConn;
            oSqlComm.CommandType = CommandType.StoredProcedure;
            oSqlComm.CommandText = SPName;
            try
            {
                dr = oSqlComm.ExecuteReader();
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetSqlDataReader");
            }
            return dr;
        }

        /// <summary>
        /// Executes a sql query and returns the OleDbDataAdapter 
        /// </summary>
        /// <param name="sql">Sql Query to execute</param>
        /// <returns>Returns a OleDbDataAdapter with the results of the query. Method will return null if an error occurs. Check the LastError Property.</returns>
        /// 
        [Obsolete]
        public OleDbDataAdapter GetDataAdapter(string sql)
        {
            OleDbDataAdapter da = null;
            OleDbCommand oSqlComm = new OleDbCommand(sql, oleDBConn);
            oSqlComm.CommandType = CommandType.Text;
            try
            {
                // Only builds the adapter. Nothing runs against the database until the caller
                // fills it.
                da = new OleDbDataAdapter(oSqlComm);
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetDataAdapter");
            }
            return da;
        }

        /// <summary>
        /// Executes a sql query and returns the Dataset of the result set
        /// </summary>
        /// <param name="sql">Sql Query to execute</param>
        /// <returns>Returns a DataSet of the results of the query. Method will return null if an error occurs. Check the LastError Property.</returns>
        public DataSet GetDataset(string sql)
        {
            DataSet ds = new DataSet("ReturnDS");
            try
            {
                
                if (m_connType == connectionType.oleDB)
                {
                    
                    OleDbCommand oSqlComm = new OleDbCommand(sql, oleDBConn);
                    oSqlComm.CommandType = CommandType.Text;

                    OleDbDataAdapter da = new OleDbDataAdapter(oSqlComm);
                    // The transaction is set after the adapter is built. The adapter keeps a
                    // reference to this same command object, so Fill still runs inside the
                    // transaction.
                    oSqlComm.Transaction = oleDBTrans;
                    da.Fill(ds);
                }
                if (m_connType == connectionType.sqlClient)
                {
                    SqlCommand oSqlComm = new SqlCommand(sql, sqlDBConn);
                    oSqlComm.CommandType = CommandType.Text;
                    SqlDataAdapter da = new SqlDataAdapter(oSqlComm);
                    oSqlComm.Transaction = sqlTrans;
                    da.Fill(ds);

                }

                if (m_connType == connectionType.mySQLClient)
                {
                    MySqlCommand oSqlComm = new MySqlCommand(sql, mySqlDBConn);
                    oSqlComm.CommandType = CommandType.Text;
                    MySqlDataAdapter da = new MySqlDataAdapter(oSqlComm);
                    oSqlComm.Transaction = mySqlTrans;
                    da.Fill(ds);
                }

                // When the connection string mentions "oracle", column names are returned as the
                // provider gave them, even if setFieldNamesToUpper is on.
                if (m_connectionString.ToLower().Contains("oracle")) return ds; // oracle does not recognise tables returned. 

                if (m_setFieldNamesToUpper)
                {
                    int tableCount = ds.Tables.Count;
                    for (int i = 0; i < tableCount; i++)
                    {
                        DataTable oTable = ds.Tables[i];
                        int columnCount = oTable.Columns.Count;
                        for (int j = 0; j < columnCount; j++)
                        {
                            // Renaming only changes the DataColumn names. Row values are
                            // untouched.
                            oTable.Columns[j].ColumnName = oTable.Columns[j].ColumnName.ToUpper();
                        }
                    }
                }

                

            }
            catch (Exception e)
            {
                // Failure returns null rather than a partly filled DataSet. Details go to
                // lastError and the log file.
                ds = null;
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetDataset");
            }
            return ds;

        }

        /// <summary>
        /// Executes a sql query and returns the DataTable of the result set
        /// </summary>
        /// <param name="sql">Sql Query to execute</param>
        /// <returns>Returns a DataTable of the results of the query. Method will return null if an error occurs. Check the LastError Property.</returns>
        public DataTable GetDataTable(string sql)
        {
            DataTable dt = new DataTable("ReturnDT");
            try
            {
                if (m_connType == connectionType.oleDB)
                {
                    OleDbCommand oSqlComm = new OleDbCommand(sql, oleDBConn);
                    oSqlComm.CommandType = CommandType.Text;
                    OleDbDataAdapter da = new OleDbDataAdapter(oSqlComm);
                    oSqlComm.Transaction = oleDBTrans;
                    da.Fill(dt);
                }
                if (m_connType == connectionType.sqlClient)
                {
                    SqlCommand oSqlComm = new SqlCommand(sql, sqlDBConn);
                    oSqlComm.CommandType = CommandType.Text;
                    SqlDataAdapter da = new SqlDataAdapter(oSqlComm);
                    oSqlComm.Transaction = sqlTrans;
                    da.Fill(dt);
                }

                if (m_connType == connectionType.mySQLClient)
                {
                    MySqlCommand oSqlComm = new MySqlCommand(sql, mySqlDBConn);
                    oSqlComm.CommandType = CommandType.Text;
                    MySqlDataAdapter da = new MySqlDataAdapter(oSqlComm);
                    oSqlComm.Transaction = mySqlTrans;
                    da.Fill(dt);
                }

                if (m_connectionString.ToLower().Contains("oracle")) return dt; // oracle does not recognise tables returned. 

                if (m_setFieldNamesToUpper)
                {
                    int columnCount = dt.Columns.Count;
                    for (int i = 0; i < columnCount; i++)
                    {
                        dt.Columns[i].ColumnName = dt.Columns[i].ColumnName.ToUpper();
                    }
                }
            }
            catch (Exception e)
            {
                // Failure returns null rather than an empty table.
                dt = null;
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetDataset");
            }
            return dt;
        }


        /// <summary>
        /// Executes a MySqlCommand query with its parameters and returns the DataTable of the result set
        /// </summary>
        /// <param name="oSqlComm">MySqlCommand with Parameters</param>
        /// <returns>Returns a DataTable of the results of the query. Method will return null if an error occurs. Check the LastError Property.</returns>
        public DataTable GetDataTable(MySqlCommand oSqlComm)
        {
            DataTable dt = new DataTable("ReturnDT");
            try
            {
                // Always uses the MySQL connection and the MySQL transaction, whatever m_connType
                // is.
                oSqlComm.Connection = mySqlDBConn;
                oSqlComm.Transaction = mySqlTrans;
                MySqlDataAdapter da = new MySqlDataAdapter(oSqlComm);
                da.Fill(dt);

                if (m_setFieldNamesToUpper)
                {
                    foreach (DataColumn oColumn in dt.Columns)
                    {
                        oColumn.ColumnName = oColumn.ColumnName.ToUpper();
                    }
                }
            }
            catch (Exception e)
            {
                dt = null;
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetDataTable");
            }
            return dt;
        }

        /// <summary>
        /// Executes a stored procedure that returns a result set (i.e. uses SELECT)
        /// </summary>
        /// <param name="SPName">Name of the stored procedure that has a 'SELECT'</param>
        /// <param name="oSqlComm">OleDbcommand with Parameters</param>
        /// <returns>Method will return null if an error occurs. Check the LastError Property.</returns>
        public DataSet GetDataset(string SPName, OleDbCommand oSqlComm)
        {
            DataSet ds = new DataSet("ReturnDS");
            try
            {
                oSqlComm.Connection = oleDBConn;
                // The caller's command is reused with its parameters, and its CommandType and
                // CommandText are replaced.
                oSqlComm.CommandType = CommandType.StoredProcedure;
                oSqlComm.CommandText = SPName;
                OleDbDataAdapter da = new OleDbDataAdapter(oSqlComm);
                oSqlComm.Transaction = oleDBTrans;
                da.Fill(ds);
            }
            catch (Exception e)
            {
                ds = null;
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetDataSet");
            }
            return ds;
        }

        /// <summary>
        /// Executes a stored procedure that returns a result set (i.e. uses SELECT)
        /// </summary>
        /// <param name="SPName">Name of the stored procedure that has a 'SELECT'</param>
        /// <param name="oSqlComm">Sqlcommand with Parameters</param>
        /// <returns>Method will return null if an error occurs. Check the LastError Property.</returns>
        public DataSet GetDataset(string SPName, SqlCommand oSqlComm)
        {
            DataSet ds = new DataSet("ReturnDS");
            try
            {
                oSqlComm.Connection = sqlDBConn;
                oSqlComm.CommandType = CommandType.StoredProcedure;
                oSqlComm.CommandText = SPName;
                SqlDataAdapter da = new SqlDataAdapter(oSqlComm);
                oSqlComm.Transaction = sqlTrans;
                da.Fill(ds);
            }
            catch (Exception e)
            {
                ds = null;
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetDataSet");
            }
            return ds;
        }

        public DataSet GetDataset(string SPName, MySqlCommand oSqlComm)
        {
            DataSet ds = new DataSet("ReturnDS");
            try
            {
                oSqlComm.Connection = mySqlDBConn;
                oSqlComm.CommandType = CommandType.StoredProcedure;
                oSqlComm.CommandText = SPName;
                MySqlDataAdapter da = new MySqlDataAdapter(oSqlComm);
                oSqlComm.Transaction = mySqlTrans;

                da.Fill(ds);
            }
            catch (Exception e)
            {
                ds = null;
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "GetDataSet");
            }
            return ds;
        }

        private string getParameterInfo(OleDbParameterCollection oParms)
        {
            StringBuilder s = new StringBuilder();
            foreach (OleDbParameter p in oParms)
            {
                s.Append("Name:");
                s.Append(p.ParameterName);
                s.Append(" - Value:");
                // A null Value leaves nothing after "Value:" rather than failing.
                if (p.Value != null)
                    s.Append(p.Value.ToString());
                s.Append(Environment.NewLine);
            }
            return s.ToString();
        }
        #endregion

        private string parameterMarker(string name)
        {
            // OLE DB text commands bind parameters by position through "?" and ignore the names.
            // Parameters must therefore be added in the same order their markers appear in the
            // SQL. SqlClient and MySQL bind by the "@pN" name.
            return m_connType == connectionType.oleDB ? "?" : name;
        }

        /// <summary>
        /// Builds a text command on whichever connection matches m_connType and enlists it in that
        /// provider's open transaction. The transaction is null when none is open, so the command
        /// then runs on its own.
        /// </summary>
        private IDbCommand createTextCommand(string sql, IEnumerable<KeyValuePair<string, object>> parms)
        {
            IDbCommand cmd;
            if (m_connType == connectionType.oleDB)
                cmd = new OleDbCommand(sql, oleDBConn, oleDBTrans);
            else if (m_connType == connectionType.sqlClient)
                cmd = new SqlCommand(sql, sqlDBConn, sqlTrans);
            else
                cmd = new MySqlCommand(sql, mySqlDBConn, mySqlTrans);
            cmd.CommandType = CommandType.Text;
            foreach (KeyValuePair<string, object> p in parms)
            {
                IDbDataParameter dp = cmd.CreateParameter();
                dp.ParameterName = p.Key;
                // A null value is sent as DBNull.Value, since ADO.NET providers treat a null
                // parameter Value as not supplied.
                dp.Value = p.Value ?? DBNull.Value;
                cmd.Parameters.Add(dp);
            }
            return cmd;
        }

        public bool deleteRecord(string tableName, string keyFieldName,string recordID)
        {
            try
            {
                // tableName,keyFieldName,recordID
                string pName = "@p0";
                List<KeyValuePair<string, object>> parms = new List<KeyValuePair<string, object>>();
                // A null recordID is sent as an empty string rather than NULL. The comparison "=
                // NULL" would never match.
                parms.Add(new KeyValuePair<string, object>(pName, recordID ?? string.Empty));
                // Table and key names are formatted straight into the SQL. Only the record id is a
                // parameter.
                string sql = string.Format("DELETE FROM {0} WHERE {1} = {2}", tableName, keyFieldName, parameterMarker(pName));
                using (IDbCommand oSqlComm = createTextCommand(sql, parms))
                {
                    oSqlComm.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e)
            {
                m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "deleteRecord");
                throw e;
            }
            
        }

        public bool upsertRecord(string tableName, Hashtable oFields, string sWhereFieldList)
        {
            
            return upsertRecord(tableName, oFields, sWhereFieldList, new List<string>(), new List<string>());
        }

        public bool upsertRecord(string tableName, Hashtable oFields, string sWhereFieldList, List<string> ignoreFieldsOnInsert, List<string> ignoreFieldsOnUpdate)
        {
                // tableName, hash,field in list is a where ...... 
            if (string.IsNullOrWhiteSpace(sWhereFieldList))
            {
                m_lastError = "No where fields defined";
                return false;
            }
            // Only one trailing comma is dropped. "a,b," becomes "a,b".
            if (sWhereFieldList.EndsWith(","))
                sWhereFieldList = sWhereFieldList.Remove(sWhereFieldList.Length - 1, 1);
            string[] whereFields = sWhereFieldList.Split(',').Select(w => w.Trim()).ToArray();

            string sql = string.Format("SELECT COUNT(*) FROM {0} WHERE ",tableName);
            List<KeyValuePair<string, object>> whereParms = new List<KeyValuePair<string, object>>();


            foreach (string whereField in whereFields)
            {
                // A where field with no value in oFields stops the upsert with false before any
                // SQL runs. Nothing is thrown.
                if (oFields.ContainsKey(whereField))
                {

                    string pName = "@p" + whereParms.Count;
                    sql = sql + string.Format("{0} = {1} AND ", whereField, parameterMarker(pName));
                    whereParms.Add(new KeyValuePair<string, object>(pName, oFields[whereField]));
                    
                }
                else
                {
                    m_lastError = string.Format("Where field: {0} does not exist in the field collection", whereField);
                    return false;
                }

            }

            // Removes the trailing "AND " (4 characters) left by the loop.
            if (sql.EndsWith("AND "))
                sql = sql.Remove(sql.Length - 4, 4);
            try
            {
                object countValue;
                using (IDbCommand oSqlComm = createTextCommand(sql, whereParms))
                {
                    countValue = oSqlComm.ExecuteScalar();
                }
                // Going through ToString lets the count be read whether the provider returns it as
                // Int32 or Int64.
                int existingCount = int.Parse(countValue.ToString());

                if (existingCount == 0)   // so nothing found insert it
                {
                    // The ignore lists remove entries from the caller's Hashtable itself, so the
                    // caller sees the fields missing after the call.
                    foreach (string ignoreField in ignoreFieldsOnInsert)
                    {
                        if (oFields.ContainsKey(ignoreField))
                            oFields.Remove(ignoreField);
                    }
                    // insertRecord rethrows on failure. The surrounding catch turns that into a
                    // false return from upsertRecord with lastError set.
                    bool bInsert = insertRecord(tableName, oFields);
                    return bInsert;
                }

                else // could be more but assume at least 1, so do an update on it
                {
                    // The reduced Hashtable is passed on as is. A where field that is also listed
                    // here is no longer in oFields and will not reach the WHERE clause of the
                    // update.
                    foreach (string ignoreField in ignoreFieldsOnUpdate)
                    {
                        if (oFields.ContainsKey(ignoreField))
                            oFields.Remove(ignoreField);
                    }
                    // The original list is passed on. updateRecord trims each name itself when it
                    // compares.
                    return updateRecord(tableName, oFields, sWhereFieldList);
                }
            }
            catch (Exception e)
            {
                m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "upsertRecord");
                return false;
            }
        }

        public bool updateRecord(string tableName, Hashtable oFields, string sWhereFieldList)
        {
            
            // tableName, hash,field in list is a where ...... 
            if (string.IsNullOrWhiteSpace(sWhereFieldList))
            {
                m_lastError = "No where fields defined";
                return false;
            }
            if (sWhereFieldList.EndsWith(","))
                sWhereFieldList = sWhereFieldList.Remove(sWhereFieldList.Length - 1, 1);
            string[] whereFields = sWhereFieldList.Split(',');
            string updateStatement = "";
            string whereClause = "";
            List<KeyValuePair<string, object>> updateParms = new List<KeyValuePair<string, object>>();
            List<KeyValuePair<string, object>> whereParms = new List<KeyValuePair<string, object>>();
            // SQL text and parameter lists are built in one pass over the Hashtable. Marker order
            // therefore matches parameter order, even though Hashtable enumeration order is not
            // defined.
            foreach (DictionaryEntry fieldPair in oFields)
            {
                string sField = fieldPair.Key.ToString();
                // Numbering counts both lists together, so SET and WHERE never reuse a name. For
                // fields {name, id} with "id" as the where field, name becomes @p0 in SET and id
                // becomes @p1 in WHERE, if the Hashtable yields them in that order.
                string pName = "@p" + (updateParms.Count + whereParms.Count);
                // Where field names are trimmed only for this comparison, so "id, code" matches
                // the keys "id" and "code".
                if (whereFields.Any(w => w.Trim() == sField))
                {
                    whereClause = whereClause + string.Format("{0} = {1} AND ", sField, parameterMarker(pName));
                    whereParms.Add(new KeyValuePair<string, object>(pName, oFields[sField]));
                }
                else
                {
                    updateStatement = updateStatement + string.Format("{0} = {1},", sField, parameterMarker(pName));
                    updateParms.Add(new KeyValuePair<string, object>(pName, oFields[sField]));
                }
            }
            // remove the trailing comma from the statement and the and from the where loop.
            if (whereClause.EndsWith("AND "))
                whereClause = whereClause.Remove(whereClause.Length - 4, 4);
            if (updateStatement.EndsWith(","))
                updateStatement = updateStatement.Remove(updateStatement.Length - 1, 1);

            string sql =  string.Format("UPDATE {0} SET {1} WHERE {2}",tableName, updateStatement, whereClause);
            try
            {
                // SET parameters go before WHERE parameters because that is the order the markers
                // appear in the statement. This matters for OLE DB's positional "?" binding.
                using (IDbCommand oSqlComm = createTextCommand(sql, updateParms.Concat(whereParms)))
                {
                    oSqlComm.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e)
            {
                m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "upsertRecord");
                return false;
            }
        }

        public bool insertRecord(string tableName, Hashtable oFields )
        {
            // An empty Hashtable is rejected up front, because it would produce "INSERT INTO t()
            // VALUES ()".
            if (oFields.Count == 0)
            {
                m_lastError = "No fields defined";
                return false;
            }
            string sql = "INSERT INTO " + tableName;
            string fieldList = "(";
            string valueList = " VALUES (";
            List<KeyValuePair<string, object>> parms = new List<KeyValuePair<string, object>>();

            foreach (DictionaryEntry oEntry in oFields)
            {
                // Column names are quoted with backticks for MySQL and with square brackets for
                // the other providers. Values always go through parameters.
                fieldList = fieldList + string.Format(m_connType == connectionType.mySQLClient ? "`{0}`," : "[{0}],", oEntry.Key);
                string pName = "@p" + parms.Count;
                valueList = valueList + string.Format("{0},", parameterMarker(pName));
                parms.Add(new KeyValuePair<string, object>(pName, oEntry.Value));
            }
            if (fieldList.EndsWith(","))
                fieldList = fieldList.Remove(fieldList.Length - 1, 1);
            fieldList = fieldList + ")";

            if (valueList.EndsWith(","))
                valueList = valueList.Remove(valueList.Length - 1, 1);
            valueList = valueList + ")";

            sql = sql + fieldList + valueList;
            try
            {
                using (IDbCommand oSqlComm = createTextCommand(sql, parms))
                {
                    oSqlComm.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e)
            {
                this.m_lastError = e.Message + Environment.NewLine + e.StackTrace;
                writeError(e, "insertRecord");
                throw e;
            }
        }
        
        public void writeError(Exception ex, string method)
        {
            // Logging is skipped when the assembly path could not be resolved to a directory.
            if (m_sPath.Length == 0) return;
            // The log goes in the parent of the assembly's directory.
            string logFilename = Path.Combine(new DirectoryInfo(m_sPath).Parent.FullName, "welraLiaLog.xml");


            // Each call appends one <item> element with no enclosing root. The file is therefore a
            // series of fragments, not a single XML document.
            StringBuilder errStr = new StringBuilder("<item>"); // easier to read the text file in the browser if this is XML
        

            addItemsToLogXML(ref errStr, "dt", DateTime.Now.ToString());
            addItemsToLogXML(ref errStr, "msg", ex.Message);
            addItemsToLogXML(ref errStr, "trace", ex.StackTrace);
            addItemsToLogXML(ref errStr, "method", method);

            errStr.Append("</item>");

            // AppendAllText creates the file on first use. An IO failure here propagates out of
            // the catch block that called writeError.
            File.AppendAllText(logFilename, errStr.ToString());
        }

        public void addItemsToLogXML(ref StringBuilder logStr, string itemKey, string itemValue)
        {
            logStr.Append("<");
            logStr.Append(itemKey);
            // CDATA lets messages and stack traces that contain "<" or "&" be written without
            // escaping.
            logStr.Append("><![CDATA[");
            logStr.Append(itemValue);
            logStr.Append("]]></");
            logStr.Append(itemKey);
            logStr.Append(">");
        }
    }
}
