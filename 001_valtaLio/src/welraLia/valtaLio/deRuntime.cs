/*
 * Runs workflow alerts and handles tasks through the deEngineAlerts, deTasks and deInstances
 * tables. Each public method opens its own clsDataAccess, runs SQL built with String.Format,
 * copies the data layer's lastError into m_sError and disconnects. runEngine takes one due alert,
 * marks it executed, rebuilds a clsEngine from the instance XML and resumes it. It then saves the
 * XML and status, and on finish or error hands control to a parent instance. completeTask logs the
 * action, updates task rows and, once the step's tasks allow, continues the instance through
 * continueRouteStep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using welraLia.deDataAccess;
using welraLia.taldaRo;

namespace welraLia.valtaLio
{
    /// <summary>
    /// Filter for getInstances(instanceStatus). All adds no status clause. Running and WithErrors
    /// are translated to the engine's names. Any other value is matched by its enum name, so Paused
    /// becomes status='Paused'.
    /// </summary>
    public enum instanceStatus
    {
        All = 0,
        NotStarted = 1,
        Running = 2,
        Sleeping = 3,
        WithErrors = 4,
        Aborted = 5,
        Paused = 6,
        Finish = 7
    }

    public class deRuntime
    {
        /// <summary>
        /// Resolved once in the constructor. It picks the row-limiting syntax in runEngine and is
        /// passed to getDateForDB for every timestamp written.
        /// </summary>
        private connectionType m_oConnType;
        /// <summary>
        /// Kept so each method can open a fresh clsDataAccess, and handed to every deInstance,
        /// deUser and deDesign this class creates.
        /// </summary>
        private string m_connectString = "";
        /// <summary>
        /// Filled through the ref argument of createUserIfNotExist. It is the default user for
        /// getTasks and getOpenTasks and the actor named in completeTask's log message.
        /// </summary>
        private string m_userID = "";
        /// <summary>
        /// Overwritten after almost every data call, so it holds only the most recent operation's
        /// lastError or exception text, not an accumulation.
        /// </summary>
        private string m_sError = "";
        /// <summary>
        /// The caller-supplied user identity, passed on to deInstance and deDesign alongside the
        /// internal m_userID.
        /// </summary>
        private string m_externalUserID = "";

        /// <summary>
        /// The connection type is read from the connection string before the user lookup.
        /// createUserIfNotExist then sets m_userID, and may set m_sError, through its ref
        /// arguments.
        /// </summary>
        public deRuntime(string databaseConnectString, string externalUserID)
        {
            m_connectString = databaseConnectString;
            m_externalUserID = externalUserID;
            this.m_oConnType = modGlobal.getConnectionType(m_connectString);
            modGlobal.createUserIfNotExist(databaseConnectString, externalUserID, ref m_userID, ref m_sError);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal, so O'Brien becomes
        /// O''Brien. Null stays null, which String.Format renders as an empty string.
        /// </summary>
        private static string sqlEscape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Exposes the internal user ID resolved at construction, which differs from the external
        /// ID given to the constructor.
        /// </summary>
        public string getWorkflowUserID
        {
            get { return m_userID; }
        }

        /// <summary>
        /// Removes only alerts whose requestProcessed is set, which runEngine stamps when it picks
        /// an alert up. Queued alerts are kept.
        /// </summary>
        public bool clearEngineAlerts()
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sql = String.Format("DELETE FROM deEngineAlerts WHERE NOT requestProcessed IS NULL");
            bool ret = oData.NonQuery(sql);
            m_sError = oData.lastError;
            oData.Disconnect();
            return ret;
        }

        /// <summary>
        /// The count comes back as a scalar object and is parsed through its string form into a
        /// long.
        /// </summary>
        public long getProcessedEngineAlertCount()
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sql = String.Format("SELECT COUNT(alertID) FROM deEngineAlerts WHERE NOT requestProcessed IS NULL");
            long ret = long.Parse(oData.GetScalarValue(sql).ToString());
            m_sError = oData.lastError;
            oData.Disconnect();
            return ret;
        }

        /// <summary>
        /// Counts every alert that runEngine has not taken yet, including ones scheduled for a
        /// later executeDateTime.
        /// </summary>
        public long getUnProcessedEngineAlertCount()
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sql = String.Format("SELECT COUNT(alertID) FROM deEngineAlerts WHERE requestProcessed IS NULL");
            long ret = long.Parse(oData.GetScalarValue(sql).ToString());
            m_sError = oData.lastError;
            oData.Disconnect();
            return ret;
        }

        /// <summary>
        /// The iteration is validated before any connection is opened, so a value such as "two"
        /// returns false with a message and touches no rows. Only tasks still open for this
        /// instance, step and iteration are closed, each stamped with the completion time and the
        /// comment.
        /// </summary>
        public bool closeAllOpenTasks(string sInstanceID, string sStepID, string sIteration, string sComment)
        {
            int iIteration;
            if (!int.TryParse(sIteration, out iIteration))
            {
                m_sError = String.Format("Iteration value: {0} is not a valid number", sIteration);
                return false;
            }
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            // getDateForDB yields a dialect-specific expression, so it is inserted without quotes,
            // while the text values are escaped and quoted.
            string sql = String.Format("UPDATE deTasks SET deTaskCompleted={0}, deTaskStatus='closed', deTaskComment='{1}' WHERE deInstanceID='{2}' AND deStepID='{3}' AND deIteration={4} AND deTaskStatus='open'", modGlobal.getDateForDB(m_oConnType), sqlEscape(sComment), sqlEscape(sInstanceID), sqlEscape(sStepID), iIteration);
            bool ret = oData.NonQuery(sql);
            m_sError = oData.lastError;
            oData.Disconnect();
            return ret;
        }

        /// <summary>
        /// Handles at most one alert per call, so pending alerts are worked off by calling it
        /// repeatedly. An alert is due when its executeDateTime has passed or is null.
        /// </summary>
        public void runEngine()
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sql = "";
            // SQL Server and Access share the TOP 1 form. Oracle ranks rows and keeps rank 1, and
            // MySQL uses LIMIT 1. Only the Oracle query orders the candidates, by executeDateTime
            // descending.
            if (m_oConnType == connectionType.SQL || m_oConnType == connectionType.MSACCESS)
            {
                string now = modGlobal.getDateForDB(m_oConnType);
                sql = String.Format("SELECT TOP 1 alertID, instanceID, inputParms, startStep, returnValue, executeDateTime FROM deEngineAlerts WHERE status='notStarted' AND (executeDateTime <= {0} OR executeDateTime IS NULL)", now);
            }
            if (m_oConnType == connectionType.ORACLE)
            {
                sql = "SELECT * FROM (SELECT alertID, instanceID, inputParms, startStep, returnValue, executeDateTime, ROW_NUMBER() over (order by executeDateTime desc) rnk FROM deEngineAlerts WHERE status='notStarted' AND (executeDateTime <= SYSDATE OR executeDateTime IS NULL)) WHERE rnk < 2";
            }
            if (m_oConnType == connectionType.MySQL)
            {
                sql = "SELECT alertID, instanceID, inputParms, startStep, returnValue, executeDateTime FROM deEngineAlerts WHERE status='notStarted' AND (executeDateTime <= NOW() OR executeDateTime IS NULL) LIMIT 1";
            }
            DataTable oTable = oData.GetDataTable(sql);
            m_sError = oData.lastError;
            // An empty queue and a failed query both end here quietly; only m_sError shows the
            // difference.
            if (oTable == null || oTable.Rows.Count == 0)
            {
                oData.Disconnect();
                return;
            }

            // Column names are given in upper case. DataTable column lookup falls back to a
            // case-insensitive match, so these work whatever casing each dialect returns.
            string alertID = oTable.Rows[0]["ALERTID"].ToString();
            string instanceID = oTable.Rows[0]["INSTANCEID"].ToString();
            string inputParms = oTable.Rows[0]["INPUTPARMS"].ToString().Trim();
            string startStep = oTable.Rows[0]["STARTSTEP"].ToString();
            string returnValue = oTable.Rows[0]["RETURNVALUE"].ToString();
            string executeDateTime = oTable.Rows[0]["EXECUTEDATETIME"].ToString();

            oData.Connect(m_connectString);

            // The alert is marked executed and stamped before the engine runs. So it is not picked
            // again even if processing throws below, and it then counts as processed for
            // clearEngineAlerts.
            sql = String.Format("UPDATE deEngineAlerts SET status='executed', requestProcessed={0} WHERE alertID='{1}'", modGlobal.getDateForDB(m_oConnType), alertID);
            oData.NonQuery(sql);
            m_sError = oData.lastError;

            // Instance properties come back keyed by upper-case column name, so the saved process
            // XML is read under INSTANCEXML.
            deInstance oInstance = this.getInstance(instanceID);
            Hashtable propHashTable = oInstance.getProperties();
            string instanceXML = propHashTable["INSTANCEXML"].ToString();

            // The alert's input parameters are stored as XML and converted to a Hashtable here.
            // Only processFromStart uses them.
            Hashtable inputHashTable = modGlobal.xmlToHashTable(inputParms);
            deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = oDesign.getConfig();

            // The engine is rebuilt from the persisted XML plus the design configuration, so all
            // state between runs lives in deInstances.instanceXML.
            clsEngine oEngine = new clsEngine(instanceXML, oConfig, instanceID);

            try
            {
                // An already finished instance is not run again. Only its status and updatedOn are
                // refreshed, and the XML is not rewritten.
                if (oEngine.getStatus == "finish")
                {
                    sql = String.Format("UPDATE deInstances SET status='{0}', updatedOn={1} WHERE instanceID='{2}'", oEngine.getStatus, modGlobal.getDateForDB(m_oConnType), instanceID);
                    oData.NonQuery(sql);
                    m_sError = oData.lastError;
                    oData.Disconnect();
                    return;
                }

                // A "start" alert marks the instance executing and stamps startDateTime before
                // running from the first figure with the input parameters.
                if (startStep == "start")
                {
                    sql = String.Format("UPDATE deInstances SET status='executing', startDateTime={1} WHERE instanceID='{2}'", oEngine.getStatus, modGlobal.getDateForDB(m_oConnType), instanceID);
                    oData.NonQuery(sql);
                    m_sError = oData.lastError;

                    oEngine.processFromStart(inputHashTable);
                }
                else
                {
                    // Any other startStep is the id of a figure the instance is waiting on.
                    clsFigure oWaitFigure = oEngine.getUIModel().getFigure(startStep);
                    // An alert that carries an execute time first completes the waiting step for
                    // the figure's current wait iteration with the alert's return value. When that
                    // value is "timeout", the step's still-open tasks for that iteration are
                    // closed with the comment "timed out".
                    if (!String.IsNullOrWhiteSpace(executeDateTime))
                    {
                        string iterationString = oWaitFigure.getWaitIteration();
                        oEngine.completeWaitingStep(oWaitFigure.id, int.Parse(iterationString), returnValue);
                        
                        if (returnValue == "timeout")
                        {
                            this.closeAllOpenTasks(instanceID, oWaitFigure.id, iterationString, "timed out");                            
                        }
                    }
                    // Routing then continues from the waiting figure, using returnValue to choose
                    // the path.
                    oEngine.processFromFigure(oWaitFigure, returnValue);
                }
            }
            catch (Exception ex)
            {
                // Failures are not rethrown. The engine status becomes error and execution falls
                // through, so the XML is still saved, the instance row shows the error and any
                // parent is told.
                oEngine.setStatus(executionStatus.error);
                m_sError = ex.Message;
            }

            // The engine's XML is saved after every run, whether it succeeded or failed, so the
            // next alert resumes from this state.
            instanceXML = oEngine.getProcessXML();

            oInstance.updateInstanceXML(instanceXML);
            // A finished instance gets endDateTime and an empty waitSteps. Any other status stores
            // the engine's current waiting step names in waitSteps.
            if (oEngine.getStatus == "finish")
            {
                sql = String.Format("UPDATE deInstances SET status='{0}', updatedOn={1}, endDateTime={2}, waitSteps='{3}' WHERE instanceID='{4}'", 
                    oEngine.getStatus, 
                    modGlobal.getDateForDB(m_oConnType), 
                    modGlobal.getDateForDB(m_oConnType), 
                    "",
                    instanceID);
            }
            else
            {
                sql = String.Format("UPDATE deInstances SET status='{0}', updatedOn={1},waitSteps='{2}' WHERE instanceID='{3}'", 
                    oEngine.getStatus, 
                    modGlobal.getDateForDB(m_oConnType), 
                    oEngine.getUIModel().getWaitStepNames(),
                    instanceID);
            }
            
            oData.NonQuery(sql);
            m_sError = oData.lastError;

            // Only the two terminal outcomes notify a parent. finish passes "True" with
            // stepState.complete, and error passes "error" with stepState.error.
            if (oEngine.getStatus == "finish" || oEngine.getStatus == "error")
            {
                string sParentPassVarsReturnValue = oEngine.getStatus == "finish" ? "True" : "False";
                if (oEngine.getStatus == "error")
                {
                    sParentPassVarsReturnValue = "error";
                }
                stepState oFinishStatus = oEngine.getStatus == "finish" ? stepState.complete : stepState.error;

                // Only children created with executeParent=1 report back; for others the query
                // returns no row and nothing more happens.
                sql = String.Format("SELECT parentInstanceID, parentStepID, parentStepIteration, passVariablesToParent FROM deInstances WHERE instanceID='{0}' AND executeParent=1", instanceID);
                oTable = oData.GetDataTable(sql);
                m_sError = oData.lastError;
                if (oTable != null && oTable.Rows.Count > 0)
                {
                    string parentInstanceID = oTable.Rows[0]["PARENTINSTANCEID"].ToString();
                    if (parentInstanceID != null)
                    {
                        string parentStepID = oTable.Rows[0]["PARENTSTEPID"].ToString();
                        string parentStepIteration = oTable.Rows[0]["PARENTSTEPITERATION"].ToString();
                        // When the flag is set, the child's master variables travel to the parent.
                        // Otherwise the parent receives an empty list.
                        bool bIsPassingVariables = Convert.ToBoolean(oTable.Rows[0]["PASSVARIABLESTOPARENT"]);

                        deInstance oParentInstance = this.getInstance(parentInstanceID);
                        SortedList<string, clsVariable> oMasterVars = new SortedList<string, clsVariable>();
                        // Add step variable      
                        if (bIsPassingVariables)
                        {
                            oMasterVars = oEngine.getUIModel().getMasterVariables();
                        }
                        // The parent resumes at the step and iteration that launched this child,
                        // with the child's outcome as its routing value.
                        oParentInstance.continueParentWorkflow(parentStepID, sParentPassVarsReturnValue, parentStepIteration, oFinishStatus, oMasterVars);
                    }
                }
            }

            oData.Disconnect();
        }

        /// <summary>
        /// Completes a task with no variables passed on to the workflow.
        /// </summary>
        public bool completeTask(string taskID, string taskReturnValue, string taskComment)
        {
            return this.completeTask(taskID, taskReturnValue, taskComment, null);
        }

        /// <summary>
        /// An unknown task gives an empty list. A task with blank choices gets the defaults
        /// "completed" and "rejected". Otherwise the stored text is split on '|', so
        /// "approve|deny|hold" yields three choices.
        /// </summary>
        public List<string> getTaskChoices(string taskID)
        {
            List<string> retList = new List<string>();
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sTaskSQL = String.Format("SELECT deTaskChoices FROM deTasks WHERE deTaskID='{0}'", sqlEscape(taskID));
            DataTable oDataTable = oData.GetDataTable(sTaskSQL);
            oData.Disconnect();
            if (oDataTable == null || oDataTable.Rows.Count == 0)
            {
                return retList;
            }
            string sChoices = oDataTable.Rows[0]["deTaskChoices"].ToString();
            if(String.IsNullOrWhiteSpace(sChoices))
            {
                retList.Add("completed");
                retList.Add("rejected");
                return retList;
            }
            retList = sChoices.Split('|').ToList();
            return retList;
        }

        /// <summary>
        /// Takes the task's instance, step, iteration and wait-for-all flag from its row, then logs
        /// who acted. It then either routes at once on a custom value or updates the task and
        /// decides whether the step can continue.
        /// </summary>
        public bool completeTask(string taskID, string taskReturnValue, string taskComment, System.Collections.Hashtable oVariables)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sTaskSQL = String.Format("SELECT deInstanceID, deStepID, deIteration, deWaitForAll, deTaskAssignedTo FROM deTasks WHERE deTaskID='{0}'", sqlEscape(taskID));
            DataTable oDataTable = oData.GetDataTable(sTaskSQL);
            m_sError = oData.lastError;
            deInstance oInstance = null;

            // Defaults to waiting for all tasks. The value only matters when the task row is
            // found, since a missing task returns early.
            bool bWaitForAll = true;
            
            string instanceID = "";
            string stepID = "";
            string iteration = "";
            string assignedtoUserID = "";
            if (oDataTable != null && oDataTable.Rows.Count > 0)
            {
                // The flag may be stored as 1/0 or as true/false depending on the database, so
                // both spellings count as true.
                bWaitForAll = oDataTable.Rows[0]["DEWAITFORALL"].ToString() == "1" ||
                    oDataTable.Rows[0]["DEWAITFORALL"].ToString().ToLower() == "true";
                instanceID = oDataTable.Rows[0]["DEINSTANCEID"].ToString();
                stepID = oDataTable.Rows[0]["DESTEPID"].ToString();
                iteration = oDataTable.Rows[0]["DEITERATION"].ToString();
                assignedtoUserID = oDataTable.Rows[0]["DETASKASSIGNEDTO"].ToString();
            }
            oData.Disconnect();
            // An empty instance ID means the task row was not found or the query failed; the
            // method then returns false without changing anything.
            if (instanceID.Length == 0)
            {
                m_sError = String.Format("Task with id: {0} not found", taskID);
                return false;
            }

            oData = new clsDataAccess(m_connectString);
            oInstance = this.getInstance(instanceID);

            // Add Comment.
            deUser userWhoDid = new deUser(m_connectString, m_userID);
            // The logged actor is this runtime's user, looked up by m_userID, not necessarily the
            // task's assignee.
            Hashtable userProperties = userWhoDid.getProperties(new string[] { "deExternalUserFullName" });
            String sMessage = String.Format("User {0} acted on the task with a value of: {1}", userProperties["DEEXTERNALUSERFULLNAME"], taskReturnValue);
            // The message is attached to the execution iteration read from the task row, parsed as
            // an integer.
            oInstance.addMessageToExecutionIteration(stepID, int.Parse(iteration), "TaskAction", sMessage);
            
            // Any value other than "completed" or "rejected", compared case-insensitively, is a
            // routing choice such as "escalate". It closes every open task of the step iteration
            // at once and continues with that value, whatever the wait-for-all flag. taskComment
            // is not stored in this branch.
            if (taskReturnValue.ToLower() != "completed" && taskReturnValue.ToLower() != "rejected")
            {
                string sSql = String.Format("UPDATE deTasks SET deTaskCompleted={0}, deTaskStatus='closed' WHERE deInstanceID='{1}' AND deStepID='{2}' AND deIteration={3} AND deTaskStatus='open'", modGlobal.getDateForDB(m_oConnType), instanceID, stepID, iteration);
                oData.NonQuery(sSql);
                oData.Disconnect();
                m_sError = oData.lastError;
                oInstance.continueRouteStep(stepID, taskReturnValue, iteration, oVariables);
                oData.Disconnect();
                return true;
            }

            // Counts all tasks of this step iteration in any status, taken before this task's own
            // row changes.
            String executeSql = String.Format("SELECT COUNT(deInstanceID) FROM deTasks WHERE deInstanceID='{0}' AND deStepID='{1}' AND deIteration={2}", instanceID, stepID, iteration);
            int iTotalTasks = int.Parse(oData.GetScalarValue(executeSql).ToString());
            m_sError = oData.lastError;
            
            String sComment = taskComment;
            // The task's status becomes the return value itself, "completed" or "rejected" as the
            // caller typed it, along with the comment.
            String updateSql = String.Format("UPDATE deTasks SET deTaskCompleted={0}, deTaskStatus='{1}', deTaskComment='{2}' WHERE deTaskID='{3}'", modGlobal.getDateForDB(m_oConnType), sqlEscape(taskReturnValue), sqlEscape(sComment), sqlEscape(taskID));
            oData.NonQuery(updateSql);
            m_sError = oData.lastError;

            //If more than one task is waiting, Close all the waiting tasks.
            if (iTotalTasks > 1 && !bWaitForAll)
            {
                updateSql = String.Format("UPDATE deTasks SET deTaskCompleted={0}, deTaskStatus='closed' WHERE deInstanceID='{1}' AND deStepID='{2}' AND deIteration={3} AND deTaskStatus='open'", modGlobal.getDateForDB(m_oConnType), instanceID, stepID, iteration);
                oData.NonQuery(updateSql);
                m_sError = oData.lastError;
            }
            
            int iReturnCount = 0;
            string sReturnValue = "completed";
            // With wait-for-all, each answer but the last returns here while tasks stay open. The
            // last one routes "rejected" if any task was rejected, and "completed" otherwise. With
            // three assignees, two completing and one rejecting, the third answer routes
            // "rejected".
            if (bWaitForAll)
            {
                executeSql = String.Format("SELECT COUNT(deInstanceID) FROM deTasks WHERE deInstanceID='{0}' AND deStepID='{1}' AND deIteration={2} AND deTaskStatus='open'", instanceID, stepID, iteration);
                iReturnCount = int.Parse(oData.GetScalarValue(executeSql).ToString());
                m_sError = oData.lastError;
                if (iReturnCount > 0)
                {
                    oData.Disconnect();
                    return true;
                }
                if (iReturnCount == 0)
                {
                    String sRejSql = String.Format("SELECT COUNT(deInstanceID) FROM deTasks WHERE deInstanceID='{0}' AND deStepID='{1}' AND deIteration={2} AND deTaskStatus='rejected'", instanceID, stepID, iteration);
                    int iRejCount = int.Parse(oData.GetScalarValue(sRejSql).ToString());
                    m_sError = oData.lastError;
                    if (iRejCount > 0)
                    {
                        sReturnValue = "rejected";
                    }
                }
            }
            // Without wait-for-all, the caller's value is forwarded unchanged.
            if (!bWaitForAll)
            {
                sReturnValue = taskReturnValue;
            }


            //Now continue workflow process with the given return value.
            oInstance.continueRouteStep(stepID, sReturnValue, iteration, oVariables);
            // The workflow is continued before this final disconnect, and the method then reports
            // true.
            oData.Disconnect();
            
            return true;
        }

        /// <summary>
        /// Get all tasks for the current user sorted by iteration and completion date.
        /// </summary>
        public DataTable getTasks()
        {
            return this.getTasks(m_userID);
        }
        
        /// <summary>
        /// Get all tasks for the given userID sorted by iteration and completion date.
        /// </summary>
        public DataTable getTasks(string userID)
        {
            // Outer joins keep tasks whose instance or user row is missing, with null name columns
            // in those rows.
            string sql = String.Format("SELECT deTasks.*, deUsers.deExternalUserFullName, deInstances.instanceName FROM deTasks LEFT OUTER JOIN deInstances ON deTasks.deInstanceID = deInstances.instanceID LEFT OUTER JOIN deUsers ON deTasks.deTaskAssignedTo = deUsers.deUserID  WHERE deTasks.deTaskAssignedTo='{0}' ORDER BY deIteration, deTaskCompleted DESC", sqlEscape(userID));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            m_sError = oData.lastError;
            DataTable oDataTable = oData.GetDataTable(sql);
            m_sError = oData.lastError;
            oData.Disconnect();

            return oDataTable;
        }

        /// <summary>
        /// Get all "open" tasks for the current user sorted by iteration.
        /// </summary>
        public DataTable getOpenTasks()
        {
            return this.getOpenTasks(m_userID);
        }
        
        /// <summary>
        /// Get all "open" tasks for the given userID sorted by iteration.
        /// </summary>
        public DataTable getOpenTasks(string userID)
        {
            // Same joins as getTasks, limited to open tasks and ordered by iteration, then newest
            // start first.
            string sql = String.Format("SELECT deTasks.*, deUsers.deExternalUserFullName, deInstances.instanceName FROM deTasks LEFT OUTER JOIN deInstances ON deTasks.deInstanceID = deInstances.instanceID LEFT OUTER JOIN deUsers ON deTasks.deTaskAssignedTo = deUsers.deUserID  WHERE deTasks.deTaskAssignedTo='{0}' AND deTasks.deTaskStatus='open' ORDER BY deIteration, deTaskStarted DESC", sqlEscape(userID));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            m_sError = oData.lastError;
            DataTable oDataTable = oData.GetDataTable(sql);
            m_sError = oData.lastError;
            oData.Disconnect();
            return oDataTable;
        }

        /// <summary>
        /// Returns the joined row for one task, or an empty table when no task matches.
        /// </summary>
        public DataTable getTask(string taskID)
        {
            string sql = String.Format("SELECT deTasks.*, deUsers.deExternalUserFullName, deInstances.instanceName FROM deTasks LEFT OUTER JOIN deInstances ON deTasks.deInstanceID = deInstances.instanceID LEFT OUTER JOIN deUsers ON deTasks.deTaskAssignedTo = deUsers.deUserID  WHERE deTasks.deTaskID='{0}'", sqlEscape(taskID));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            m_sError = oData.lastError;
            DataTable oDataTable = oData.GetDataTable(sql);
            m_sError = oData.lastError;
            oData.Disconnect();
            return oDataTable;
        }

        /// <summary>
        /// The new due date counts from today, not from the old due date, so extending by 3 gives
        /// today plus three days. A negative count moves it into the past. The date is written as a
        /// quoted DateTime.ToString() text rather than through getDateForDB.
        /// </summary>
        public bool extendTask(string taskID, int iDaysToExtend)
        {
            String sql = String.Format("SELECT COUNT(deTaskID) FROM deTasks WHERE deTaskID='{0}'", sqlEscape(taskID));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            int iCount = int.Parse(oData.GetScalarValue(sql).ToString());
            m_sError = oData.lastError;
            if (iCount == 0)
            {
                m_sError = String.Format("Task with id: {0} not found", taskID);
                oData.Disconnect();
                return false;
            }

            DateTime dAdded = DateTime.Today.AddDays(iDaysToExtend);
            sql = String.Format("UPDATE deTasks SET deTaskDueDate='{0}' WHERE deTaskID='{1}'", dAdded.ToString(), sqlEscape(taskID));
            bool ret = oData.NonQuery(sql);
            m_sError = oData.lastError;

            oData.Disconnect();
            return ret;
        }

        /// <summary>
        /// The existence check turns an unknown task into a false result with a message, instead of
        /// an update that matches no rows.
        /// </summary>
        public bool reAssignTask(string taskID, string newAssignedToUser)
        {
            String sql = String.Format("SELECT COUNT(deTaskID) FROM deTasks WHERE deTaskID='{0}'", sqlEscape(taskID));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            int iCount = int.Parse(oData.GetScalarValue(sql).ToString());
            m_sError = oData.lastError;
            if (iCount == 0)
            {
                m_sError = String.Format("Task with id: {0} not found", taskID);
                oData.Disconnect();
                return false;
            }

            sql = String.Format("UPDATE deTasks SET deTaskAssignedTo='{0}' WHERE deTaskID='{1}'", sqlEscape(newAssignedToUser), sqlEscape(taskID));
            bool ret = oData.NonQuery(sql);
            m_sError = oData.lastError;

            oData.Disconnect();
            return ret;
        }

        /// <summary>
        /// Moves every task of the old user, open or closed, in one update. There is no existence
        /// check, so an unknown user simply updates nothing.
        /// </summary>
        public bool reAssignAllTasks(string oldUserID, string newUserID)
        {
            String sql = String.Format("UPDATE deTasks SET deTaskAssignedTo='{0}' WHERE deTaskAssignedTo='{1}'", sqlEscape(newUserID), sqlEscape(oldUserID));
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            bool ret = oData.NonQuery(sql);
            m_sError = oData.lastError;
            oData.Disconnect();
            return ret;
        }

        /// <summary>
        /// Deletes the instance row, then its alerts, tasks and deXLinks rows, then its
        /// sub-workflow instances through modGlobal. The returned flag reflects only the last
        /// delete. Any exception yields false with message and stack trace in m_sError.
        /// </summary>
        public bool removeInstance(string instanceID)
        {
            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                bool ret;
                String sql = String.Format("DELETE FROM deInstances WHERE instanceID='{0}'", sqlEscape(instanceID));
                ret = oData.NonQuery(sql);
                sql = String.Format("DELETE FROM deEngineAlerts WHERE instanceID='{0}'", sqlEscape(instanceID));
                ret = oData.NonQuery(sql);
                sql = String.Format("DELETE FROM deTasks WHERE deInstanceID='{0}'", sqlEscape(instanceID));
                ret = oData.NonQuery(sql);
                sql = String.Format("DELETE FROM deXLinks WHERE instanceID='{0}'", sqlEscape(instanceID));
                ret = oData.NonQuery(sql);
                oData.Disconnect();
                modGlobal.removeSubWorkflowInstances(instanceID, m_connectString);
                return ret;
            }
            catch (Exception e)
            {
                m_sError = e.Message + " " + e.StackTrace;
                return false;
            }
        }
        
        /// <summary>
        /// Builds a deInstance without querying the database first, passing both the external and
        /// internal user IDs.
        /// </summary>
        public deInstance getInstance(string instanceID)
        {
            deInstance oInstance = new deInstance(m_connectString, instanceID,m_externalUserID,m_userID);
            return oInstance;
        }

        /// <summary>
        /// The name is matched with LIKE, so a caller can pass % wildcards. When several match, the
        /// most recently updated wins. Returns null when none match or on an exception.
        /// </summary>
        public deInstance getInstanceUsingName(string instanceName)
        {
            String sql = String.Format("SELECT instanceID FROM deInstances WHERE instanceName LIKE '{0}' ORDER BY updatedOn DESC", sqlEscape(instanceName));
            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                DataTable oTable=oData.GetDataTable(sql);
                m_sError = oData.lastError;
                oData.Disconnect();
                if (oTable != null && oTable.Rows.Count > 0)
                {
                    return new deInstance(m_connectString, oTable.Rows[0]["instanceID"].ToString(), m_externalUserID,m_userID); 
                }
            }
            catch (Exception e)
            {
                m_sError = e.Message + " " + e.StackTrace;
            }
            return null;
        }
        
        /// <summary>
        /// Closes open tasks and queued alerts of the instance and all its descendants. Descendants
        /// are marked finish; the given instance's own deInstances row is not updated here.
        /// </summary>
        public void abortInstance(string instanceID)
        {
            this.processInstanceItems(instanceID, m_connectString);
        }

        /// <summary>
        /// Works depth-first, so each child's own descendants are handled before that child is
        /// marked finish. Queued alerts become 'closed', so runEngine, which takes only
        /// 'notStarted' alerts, skips them.
        /// </summary>
        private void processInstanceItems(string instanceID, string connectString)
        {
            clsDataAccess oData = new clsDataAccess(connectString, true);
            // abort all open tasks
            string sql = String.Format("UPDATE deTasks SET deTaskStatus='closed' WHERE deTaskStatus='open' AND deInstanceID='{0}'", sqlEscape(instanceID));
            oData.NonQuery(sql);
            // abort all queued alerts against this instance.
            sql = String.Format("UPDATE deEngineAlerts SET status='closed' WHERE status='notStarted' AND instanceID='{0}'", sqlEscape(instanceID));
            oData.NonQuery(sql);
            // Now get all deeper instance's and abort those too.
            DataTable oTable = oData.GetDataTable(String.Format("SELECT instanceID FROM deInstances WHERE parentInstanceID='{0}'", sqlEscape(instanceID)));
            foreach (DataRow dr in oTable.Rows)
            {
                processInstanceItems(dr["INSTANCEID"].ToString(), connectString);
                // endDateTime is written as a quoted DateTime.Now text rather than through
                // getDateForDB.
                sql = String.Format("UPDATE deInstances SET status='finish', waitSteps='', endDateTime='{0}' WHERE instanceID='{1}'", System.DateTime.Now, dr["INSTANCEID"].ToString());
                oData.NonQuery(sql);
            }
            oData.Disconnect();
        }

        /// <summary>
        /// An empty createdByUserID lists every instance, child instances included. The result maps
        /// instanceID to a new deInstance. Exceptions are kept in m_sError, and whatever was
        /// collected so far is returned.
        /// </summary>
        public Hashtable getInstances(string createdByUserID)
        {
            Hashtable retVal = new Hashtable();
            string localClause = "";
            if (createdByUserID.Length > 0)
            {
                localClause = String.Format("WHERE createdBy='{0}'", sqlEscape(createdByUserID));
            }
            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                DataTable oTable = oData.GetDataTable("SELECT * FROM deInstances " + localClause);
                m_sError = oData.lastError;
                foreach (DataRow dr in oTable.Rows)
                {
                    string instanceID = dr["INSTANCEID"].ToString();
                    retVal[instanceID] = new deInstance(m_connectString, instanceID, m_externalUserID, m_userID);
                }
                oData.Disconnect();
            }
            catch (Exception e)
            {
                m_sError = e.Message + " " + e.StackTrace;
            }
            return retVal;
        }

        /// <summary>
        /// Lists only top-level instances, those with no parent. Running is matched as the engine's
        /// executing value, WithErrors as error, and the other values by their own enum names.
        /// </summary>
        public Hashtable getInstances(instanceStatus oType)
        {
            Hashtable retVal = new Hashtable();
            string sql = "SELECT instanceID FROM deInstances WHERE parentInstanceID IS NULL";
            if (oType != instanceStatus.All)
            {
                // The engine writes Running and WithErrors under its own names, executing and error.
                string sEngineStatus = oType == instanceStatus.Running ? executionStatus.executing.ToString() : oType == instanceStatus.WithErrors ? executionStatus.error.ToString() : oType.ToString();
                sql += String.Format(" AND status='{0}'", sEngineStatus);
            }
            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                DataTable oTable = oData.GetDataTable(sql);
                m_sError = oData.lastError;
                foreach (DataRow dr in oTable.Rows)
                {
                    string instanceID = dr["INSTANCEID"].ToString();
                    retVal[instanceID] = new deInstance(m_connectString, instanceID, m_externalUserID, m_userID);
                }
                oData.Disconnect();
            }
            catch (Exception e)
            {
                m_sError = e.Message + " " + e.StackTrace;
            }
            return retVal;
        }



    }
}
