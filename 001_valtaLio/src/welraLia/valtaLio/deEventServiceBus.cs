/*
 * Keeps event definitions, handler definitions and subscriptions in database tables, and runs a
 * simple publish-and-dispatch loop over them. Each public method opens its own data access object
 * with the connection string given to the constructor, runs SQL built with string.Format and
 * disconnects before it returns. publishEvent inserts a row into deEventPublisher with status
 * published. runEventEngine picks the highest-priority published row and hands its ID to
 * processEvent, which loads each subscribed handler assembly from its path, creates the named type
 * and calls its execute method with an event context. Most write methods report failure by
 * returning false and storing a message in m_sError.
 */
using System;
using System.Collections;
using System.Data;
using welraLia.deDataAccess;
using System.Reflection;


namespace welraLia.valtaLio
{
    public class deEventServiceBus
    {
        /// <summary>
        /// Set once in the constructor from the connection string. It is also passed to
        /// modGlobal.getDateForDB for every timestamp the inserts write.
        /// </summary>
        private connectionType m_oConnType;
        private string m_connectString = "";
        /// <summary>
        /// Holds only the message of the latest failure. No method clears it on success, so a
        /// caller should read it right after a method returns false.
        /// </summary>
        private string m_sError = "";
        /// <summary>
        /// Filled by modGlobal.createUserIfNotExist in the constructor. It is written as
        /// eventUserID on published events and passed to every event context built in processEvent.
        /// </summary>
        private string m_userID = "";
        private string m_externalUserID = "";

        /// <summary>
        /// Resolves the internal user for externalUserID once, so every later publish and
        /// processEvent reuses m_userID without another lookup.
        /// </summary>
        public deEventServiceBus(string databaseConnectString, string externalUserID)
        {
            m_connectString = databaseConnectString;
            m_externalUserID = externalUserID;
            // The connection type decides how text is escaped in sqlText and which top-one query
            // runEventEngine uses.
            m_oConnType=modGlobal.getConnectionType(m_connectString);

            // The ref arguments let the call write m_userID and m_sError directly. The constructor
            // does not inspect either one afterward.
            modGlobal.createUserIfNotExist(m_connectString,externalUserID, ref m_userID, ref m_sError);
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted SQL literal. For example, O'Brien becomes
        /// O''Brien. On MySQL, where backslash is an escape character inside strings, C:\x first
        /// becomes C:\\x and then its quotes are doubled. A null value gives an empty string, so a
        /// null ID compares against ''.
        /// </summary>
        private string sqlText(string value)
        {
            if (value == null)
            {
                return "";
            }

            string sValue = value;
            if (m_oConnType == connectionType.MySQL)
            {
                sValue = sValue.Replace("\\", "\\\\");
            }

            return sValue.Replace("'", "''");
        }

        /// <summary>
        /// Keeps each (eventName, eventCategory) pair unique by counting matches before the insert.
        /// If the pair already exists it returns false and sets m_sError. A new definition gets a
        /// fresh GUID as its key.
        /// </summary>
        public bool createEventDefinition(string eventName, string eventCategory)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            string sSQL = string.Format("SELECT COUNT(eventDefID) FROM deEventDefinitions WHERE eventName='{0}' AND eventCategory='{1}'", sqlText(eventName), sqlText(eventCategory));
            // The scalar is parsed through its string form. COUNT returns a number, so the result
            // is 0 or more.
            int iCount = int.Parse(oData.GetScalarValue(sSQL).ToString());

            if (iCount > 0)
            {
                // The early return disconnects as well, because each method owns the data access
                // object it creates.
                oData.Disconnect();
                m_sError = "Event definition name and category already exists";
                return false;
            }

            string sEventDefID = System.Guid.NewGuid().ToString();
            sSQL = string.Format("INSERT INTO deEventDefinitions(eventDefID, eventName, eventCategory, createDateTime) VALUES('{0}', '{1}', '{2}',{3})", sEventDefID, sqlText(eventName), sqlText(eventCategory), modGlobal.getDateForDB(m_oConnType));
            bool bRes= oData.NonQuery(sSQL);
            if (!bRes)
            {
                m_sError = "Error creating the event definition: " + oData.lastError;
            }

            oData.Disconnect();

            return bRes;
        }

        /// <summary>
        /// Matches status by the enum member's name. For example, eventStatus.executed selects rows
        /// whose eventStatus text is 'executed', so renaming a member changes which rows match.
        /// </summary>
        public DataTable getEventsByStatus(eventStatus oStatus)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            string sSQL = string.Format("SELECT * FROM deEventPublisher WHERE eventStatus='{0}'", oStatus.ToString());
            DataTable oTable=oData.GetDataTable(sSQL);

            oData.Disconnect();

            return oTable;
        }

        public bool removeEventDefinition(string eventDefID)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            string sSQL = string.Format("DELETE FROM deEventDefinitions WHERE eventDefID='{0}'", sqlText(eventDefID));
            bool bRes=oData.NonQuery(sSQL);
            if (!bRes)
            {
                m_sError = "Error removing the event definition: " + oData.lastError;
            }

            oData.Disconnect();

            return bRes;
        }

        /// <summary>
        /// Deletes only the handler definition row. deEventSubscribers rows that point to it stay,
        /// but the inner joins in processEvent and the subscriber lists no longer return them.
        /// </summary>
        public bool removeEventHandler(string eventHandlerDefID)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            string sSQL = string.Format("DELETE FROM deEventHandlerDefinitions WHERE eventHandlerDefID='{0}'", sqlText(eventHandlerDefID));
            bool bRes=oData.NonQuery(sSQL);
            if (!bRes)
            {
                m_sError = "Error removing the event handler: " + oData.lastError;
            }

            oData.Disconnect();

            return bRes;
        }

        public DataTable getEventDefintionCategories()
        {
            // DISTINCT gives one row per category name, in alphabetical order.
            string sSQL = string.Format("SELECT DISTINCT eventCategory FROM deEventDefinitions ORDER BY eventCategory");
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            DataTable oTable = oData.GetDataTable(sSQL);

            oData.Disconnect();

            return oTable;
            
        }

        public DataTable getEventDefintions()
        {
            string sSQL = string.Format("SELECT * FROM deEventDefinitions ORDER BY eventCategory, eventName");
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            DataTable oTable = oData.GetDataTable(sSQL);

            oData.Disconnect();

            return oTable;
        }

        public DataTable getEventHandlers()
        {
            string sSQL = string.Format("SELECT * FROM deEventHandlerDefinitions ORDER BY eventHandlerDefName");
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            DataTable oTable = oData.GetDataTable(sSQL);

            oData.Disconnect();

            return oTable;
        }

        /// <summary>
        /// Returns the handlers that have no subscription for the given event definition ID, using
        /// NOT IN over deEventSubscribers. When the event has no subscriptions, every handler is
        /// returned.
        /// </summary>
        public DataTable getEventHandlersNotAssignToEvent(string sEventID)
        {
            string sSQL = string.Format("SELECT eventHandlerDefID, eventHandlerDefName FROM deEventHandlerDefinitions WHERE eventHandlerDefID NOT IN (SELECT eventHandlerID FROM  deEventSubscribers WHERE eventDefID = '{0}')", 
                sqlText(sEventID));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            DataTable oTable = oData.GetDataTable(sSQL);

            oData.Disconnect();

            return oTable;
        }

        public DataTable getEventsForCategory(string sCategoryName)
        {
            string sSQL = string.Format("SELECT DISTINCT * FROM deEventDefinitions WHERE eventCategory='{0}' ORDER BY eventName", sqlText(sCategoryName));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            DataTable oTable = oData.GetDataTable(sSQL);


            oData.Disconnect();

            return oTable;
        }

        /// <summary>
        /// Stores the type name and assembly path only as text. Nothing is loaded or checked until
        /// processEvent reads them back.
        /// </summary>
        public bool createEventHandlerDefinition(string eventHandlerDefName, string dllNameSpace, string dllPath)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            string sSQL = string.Format("INSERT INTO deEventHandlerDefinitions(eventHandlerDefID, eventHandlerDefName, dllNameSpace, dllPath, createdDateTime) VALUES('{0}', '{1}', '{2}', '{3}', {4})",
                System.Guid.NewGuid().ToString(), sqlText(eventHandlerDefName), sqlText(dllNameSpace), sqlText(dllPath), modGlobal.getDateForDB(m_oConnType));

            bool bRes= oData.NonQuery(sSQL);
            if (!bRes)
            {
                m_sError = "Error adding the subscriber: " + oData.lastError;
            }

            oData.Disconnect();

            return bRes;
        }

        public bool removeEventSubscriber(string eventSubscriberID)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            string sSQL = string.Format("DELETE FROM deEventSubscribers WHERE eventSubID='{0}'", sqlText(eventSubscriberID));
            bool bRes=oData.NonQuery(sSQL);
            if (!bRes)
            {
                m_sError = "Error removing the subscriber: " + oData.lastError;
            }

            oData.Disconnect();

            return bRes;
        }

        /// <summary>
        /// Subscribes each listed handler to one event definition and skips pairs that already
        /// exist, so repeating a call adds nothing. A failed insert does not stop the loop: the
        /// remaining handlers are still tried, bRes ends false and m_sError holds the last failure.
        /// For example, with handlers A and B where A is already subscribed, only B is inserted and
        /// the result is true.
        /// </summary>
        public bool addEventSubscribers(string eventDefID, params string[]eventHandlerDefIDs)
        {
            // An empty params array is rejected before any connection is opened.
            if (eventHandlerDefIDs.Length == 0)
            {
                m_sError="No event handler definitions were passed";
                return false;
            }

            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sSQL = "";
            int iCount;
            bool bRes = true;

            foreach (string eventHandlerDefID in eventHandlerDefIDs)
            {
                sSQL = string.Format("SELECT COUNT(eventSubID) FROM deEventSubscribers WHERE eventDefID='{0}' AND eventHandlerID='{1}'", sqlText(eventDefID), sqlText(eventHandlerDefID));
                // A duplicate ID later in the same array sees the row inserted for its first
                // occurrence, so it counts 1 and is skipped.
                iCount= int.Parse(oData.GetScalarValue(sSQL).ToString());
                if (iCount==0)
                {
                    sSQL = string.Format("INSERT INTO deEventSubscribers(eventSubID, eventDefID, eventHandlerID, createdDateTime) VALUES('{0}', '{1}', '{2}', {3})", 
                        System.Guid.NewGuid().ToString(), sqlText(eventDefID), sqlText(eventHandlerDefID), modGlobal.getDateForDB(m_oConnType));
                    if (!oData.NonQuery(sSQL))
                    {
                        m_sError = "Error adding the subscriber: " + oData.lastError;
                        bRes = false;
                    }
                }
            }

            oData.Disconnect();

            return bRes;
        }

        /// <summary>
        /// Queues an event. The parameters are serialized by modGlobal.hashtableToXML and stored as
        /// text, and the status is stored as the literal name published, which is the value
        /// runEventEngine filters on.
        /// </summary>
        public bool publishEvent(string eventDefID, string eventSource, Hashtable oEventParms, eventPriority iEventPriority)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            // This GUID becomes the event's ID. It is not returned to the caller.
            string sEventID=System.Guid.NewGuid().ToString();

            // Priority is cast to int, so ORDER BY eventPriority DESC in runEventEngine takes high
            // (2) before medium (1) before low (0).
            string sSQL = string.Format("INSERT INTO deEventPublisher (eventID, eventDefID, eventSource, eventParms, eventPriority, eventUserID, eventCreateDateTime, eventStatus) VALUES('{0}', '{1}', '{2}', '{3}', {4}, '{5}', {6}, '{7}')",
                sEventID, sqlText(eventDefID), sqlText(eventSource), sqlText(modGlobal.hashtableToXML(oEventParms)), (int)iEventPriority, sqlText(m_userID), modGlobal.getDateForDB(m_oConnType), eventStatus.published.ToString());
            bool bRes = oData.NonQuery(sSQL);
            if (!bRes)
            {
                m_sError = "Error removing the event definition: " + oData.lastError;
            }

            oData.Disconnect();

            return bRes; 
        }
        
        /// <summary>
        /// Handles at most one event per call, the published event with the highest priority, so
        /// draining the queue takes repeated calls. No secondary sort is given, so ties on priority
        /// fall to whatever order the database returns.
        /// </summary>
        public void runEventEngine()
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            // Only SQL, MSACCESS, ORACLE and MySQL set a query. Any other connection type leaves
            // sSQL empty.
            string sSQL = "";
            if (m_oConnType == connectionType.SQL || m_oConnType == connectionType.MSACCESS)
            {
                sSQL = "SELECT TOP 1 eventID FROM deEventPublisher WHERE eventStatus='published' ORDER BY eventPriority DESC";
            }

            if (m_oConnType == connectionType.ORACLE)
            {
                // ROW_NUMBER numbers the rows 1, 2, 3 by descending priority, so rnk < 2 keeps
                // only the first row. That matches the TOP 1 and LIMIT 1 queries.
                sSQL = "SELECT * FROM (" +
                       "SELECT eventID, ROW_NUMBER() over (order by eventPriority desc) rnk FROM deEventPublisher WHERE eventStatus='published') " +
                       "WHERE rnk < 2";
            }

            if (m_oConnType == connectionType.MySQL)
            {
                sSQL = "SELECT eventID FROM deEventPublisher WHERE eventStatus='published' ORDER BY eventPriority DESC LIMIT 1";
            }

            DataTable oTable = oData.GetDataTable(sSQL);

            string eventID = "";
            
            // A null table or an empty result leaves eventID empty, and then nothing is processed.
            if (oTable!=null && oTable.Rows.Count>0)
            {
                eventID=oTable.Rows[0]["eventID"].ToString();
            }
            
            // The connection is closed before processEvent runs, since processEvent opens its own.
            oData.Disconnect();

            if (eventID.Length>0)
            {
                processEvent(eventID);
            }
        }

        /// <summary>
        /// Moves the event to processing, looks up its definition and runs each subscribed handler
        /// in the order the join returns. Each handler assembly is loaded from dllPath with
        /// Assembly.LoadFrom, and its type is found by the stored type name. The type is created
        /// through its public parameterless constructor and its public execute method is invoked
        /// with the shared context. The first failure (a missing file, an unknown type, no execute
        /// method or a thrown exception) records an error through the context and ends the loop, so
        /// later handlers never run.
        /// </summary>
        public void processEvent(string eventID)
        {
            // One context is built before the loop and shared by every handler of this event.
            deEventContext oContext = new deEventContext(eventID, m_connectString, m_userID);

            clsDataAccess oData = new clsDataAccess(m_connectString, true);

            // Moving the status off published first means a later runEventEngine call will not
            // pick this event again.
            oData.NonQuery(string.Format("UPDATE deEventPublisher SET eventStatus='processing' WHERE eventID='{0}'", sqlText(eventID)));
            
            string sSQL = string.Format("SELECT eventDefID FROM deEventPublisher WHERE eventID='{0}'", sqlText(eventID));
            string eventDefID = oData.GetScalarValue(sSQL).ToString();
            sSQL = string.Format("SELECT deEventHandlerDefinitions.dllNameSpace, deEventHandlerDefinitions.dllPath FROM  deEventSubscribers INNER JOIN deEventHandlerDefinitions ON deEventSubscribers.eventHandlerID = deEventHandlerDefinitions.eventHandlerDefID WHERE (deEventSubscribers.eventDefID = '{0}')", sqlText(eventDefID));
            DataTable oTable=oData.GetDataTable(sSQL);

            // With no subscribed handlers the loop is skipped and the event keeps the processing
            // status.
            if (oTable!=null && oTable.Rows.Count>0)
            {
                string sDLLNamespace;
                string sDLLPath;

                foreach (DataRow oRow in oTable.Rows)
                {
                    sDLLNamespace=oRow["dllNameSpace"].ToString();
                    sDLLPath=oRow["dllPath"].ToString();
                    if (System.IO.File.Exists(sDLLPath))
                    {
                        Assembly oAssembly=Assembly.LoadFrom(sDLLPath);
                        // GetType needs the namespace-qualified type name, for example
                        // MyHandlers.OrderHandler, not a bare namespace. It returns null when no
                        // such type exists, which the else branch below handles.
                        Type oType = oAssembly.GetType(sDLLNamespace);

                        if (oType!=null)
                        {
                            object oObj=Activator.CreateInstance(oType);
                            MethodInfo method = oType.GetMethod("execute");
                            object[] aInputParams = new object[] { oContext };
                            if (method == null)
                            {
                                oContext.markEventProcessed(eventStatus.error, "Event handler has no execute method");
                                break;
                            }
                            try
                            {
                                // Invoke wraps an exception thrown inside execute in a
                                // TargetInvocationException, which is why the catch reports the
                                // inner exception's message when there is one.
                                method.Invoke(oObj, aInputParams);
                            }
                            catch (Exception ex)
                            {
                                // A handler that throws marks the event as error, and the later
                                // handlers are skipped as below.
                                oContext.markEventProcessed(eventStatus.error, (ex.InnerException ?? ex).Message);
                                break;
                            }
                        }
                        else
                        {
                            oContext.markEventProcessed(eventStatus.error, "Event handler name space invalid");
                            break;
                        }                        
                    }
                    else
                    {
                        oContext.markEventProcessed(eventStatus.error, "Event handler DLL does not exist");
                        break;
                    }

                }

            }

            oData.Disconnect();
            
        }

        /// <summary>
        /// Joins each subscription to its event definition and its handler definition.
        /// Subscriptions whose event or handler row no longer exists are dropped by the inner
        /// joins.
        /// </summary>
        public DataTable getEventSubscriberList()
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            // The parentheses around the first join are the form Microsoft Access requires when a
            // query has more than one join.
            string sSQL = "SELECT deEventSubscribers.eventSubID, deEventDefinitions.eventName, deEventDefinitions.eventCategory, deEventHandlerDefinitions.eventHandlerDefName, deEventHandlerDefinitions.dllNameSpace, deEventHandlerDefinitions.dllPath FROM  (deEventSubscribers INNER JOIN deEventDefinitions ON deEventSubscribers.eventDefID = deEventDefinitions.eventDefID) INNER JOIN deEventHandlerDefinitions ON deEventSubscribers.eventHandlerID = deEventHandlerDefinitions.eventHandlerDefID";

            DataTable oTable = oData.GetDataTable(sSQL);

            oData.Disconnect();

            return oTable;
        }

        /// <summary>
        /// Returns the same columns as getEventSubscriberList, limited to one event definition
        /// through the join condition, as a DataSet instead of a DataTable.
        /// </summary>
        public DataSet getEventSubscribersForEvent(string eventDefID)
        {
            string sSQL = string.Format("SELECT deEventSubscribers.eventSubID, deEventDefinitions.eventName, deEventDefinitions.eventCategory, deEventHandlerDefinitions.eventHandlerDefName, deEventHandlerDefinitions.dllNameSpace, deEventHandlerDefinitions.dllPath FROM  deEventSubscribers INNER JOIN deEventDefinitions ON deEventSubscribers.eventDefID = deEventDefinitions.eventDefID INNER JOIN deEventHandlerDefinitions ON deEventSubscribers.eventHandlerID = deEventHandlerDefinitions.eventHandlerDefID AND deEventSubscribers.eventDefID='{0}'", sqlText(eventDefID));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            
            DataSet oDataset = oData.GetDataset(sSQL);

            oData.Disconnect();

            return oDataset;
            
        }

        /// <summary>
        /// Stored as its integer value, and higher numbers are picked first.
        /// </summary>
        public enum eventPriority
        {
            low = 0,
            medium = 1,
            high = 2
        }

        /// <summary>
        /// Stored and compared by member name, not by number, in publishEvent and
        /// getEventsByStatus.
        /// </summary>
        public enum eventStatus
        {
            published = 0,
            executed = 1,
            error = 3
        }
    }
}
