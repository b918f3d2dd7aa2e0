using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Xml;

using welraLia.deDataAccess;
using System.Data;
namespace welraLia.valtaLio {

    /// <summary>
    /// Holds low, high, average, label and position. For step times, low and high are whole
    /// seconds; in getMostLeastCommonPath they are path counts.
    /// </summary>
    public class clsStatItem
    {
        long m_lLow = 0;
        long m_lHigh = 0;
        double m_dAvg = 0;
        string m_sLabel = "";
        int m_iPos = 0;

        public clsStatItem(long lLow, long lHigh, double dAvg, string sLabel)
        {
            m_lLow = lLow;
            m_lHigh = lHigh;
            m_dAvg = dAvg;
            m_sLabel = sLabel;
        }

        public clsStatItem(long lLow, long lHigh, double dAvg, string sLabel, int iPos)
        {
            m_lLow = lLow;
            m_lHigh = lHigh;
            m_dAvg = dAvg;
            m_sLabel = sLabel;
            m_iPos = iPos;
        }

        public long low { get { return m_lLow; } set { m_lLow = value; } }
        public long high { get { return m_lHigh; } set { m_lHigh = value; } }
        public double avg { get { return m_dAvg; } set { m_dAvg = value; } }
        public string label { get { return m_sLabel; } set { m_sLabel = value; } }
        public int pos { get { return m_iPos; } set { m_iPos = value; } }
    }

    /// <summary>
    /// This is the main API class for business intelligence for deDesigner.
    /// </summary>
    public class deBusinessIntelligence {

        #region "Member Variables"
        string m_connectString = "";
        #endregion

        /// <summary>
        /// Constructor for the deBusinessIntelligence.
        /// </summary>
        /// <param name="databaseConnectString">ADO.NET style connection string.</param>
        public deBusinessIntelligence(string databaseConnectString) {
            m_connectString = databaseConnectString;
        }

        #region "Get Data"

        #region "Overall Statistics"

        public long getNumberOfDefinitions() {
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            // COUNT comes back as an object and is parsed through its text.
            long iVal = long.Parse(oDA.GetScalarValue("SELECT COUNT(defID) FROM deDefinitions").ToString());
            oDA.Disconnect();
            return iVal;
        }

        public long getNumberOfInstances() {
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            long iVal = long.Parse(oDA.GetScalarValue("SELECT COUNT(instanceID) FROM deInstances").ToString());
            oDA.Disconnect();
            return iVal;
        }

        public long getNumberOfUsers() {
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            long iVal = long.Parse(oDA.GetScalarValue("SELECT COUNT(deUserID) FROM deUsers").ToString());
            oDA.Disconnect();
            return iVal;
        }

        public long getNumberOfInstances(string sDefinitionID) {
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            long iVal = long.Parse(oDA.GetScalarValue(string.Format("SELECT COUNT(instanceID) FROM deInstances WHERE defID='{0}'", modGlobal.sqlValue(sDefinitionID))).ToString());
            oDA.Disconnect();
            return iVal;
        }
        #endregion

        /// <summary>
        /// Get step execution times as a SortedDictionary.  The item has the following components (high, low, average).  If there are
        /// no instances that have completed the associated step a blank dictionary is returned.
        /// </summary>
        /// <param name="sInstanceID">InstanceID</param>
        public SortedDictionary<int, clsStatItem> getStepExecutionTimesForInstance(string sInstanceID) {
            // A null step ID makes stepExecTimes read every figure execution in the instance.
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            DataTable dt = oDA.GetDataTable(string.Format("SELECT instanceXML FROM deInstances WHERE instanceID='{0}'", modGlobal.sqlValue(sInstanceID)));
            Hashtable oDic = new Hashtable();
            Hashtable oFigureDic = new Hashtable(); //Will have lo, hi, and average after processed.
            foreach (DataRow oRow in dt.Rows)
            {
                string sInstXML = oRow["INSTANCEXML"].ToString();
                stepExecTimes(sInstXML, null, ref oDic, ref oFigureDic);
            }
            oDA.Disconnect();

            return buildSortedList(oDic, oFigureDic);
        }

        /// <summary>
        /// Get the step execution time for an particular definition.  This can take a while to run in the event we 
        /// are dealing with a decent number of instances already.  It will run through and execute the same query as
        /// was done on the getStepExecutionTimesForInstance but this time it takes the average all the way through.
        /// If there are no instances that have completed the associated step a blank dictionary is returned.
        /// </summary>
        /// <param name="sDefinitionID">DefinitionID</param>
        /// <returns>SortedDictionary of clsStatItem keyed by step position.</returns>
        public SortedDictionary<int, clsStatItem> getStepExecutionTimesForDefinition(string sDefinitionID) {
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            DataTable dt = oDA.GetDataTable(string.Format("SELECT instanceXML FROM deInstances WHERE defID='{0}'", modGlobal.sqlValue(sDefinitionID)));
            Hashtable oDic = new Hashtable();
            Hashtable oFigureDic = new Hashtable(); //Will have lo, hi, and average after processed.
            foreach (DataRow oRow in dt.Rows)
            {
                string sInstXML = oRow["INSTANCEXML"].ToString();
                stepExecTimes(sInstXML, null, ref oDic, ref oFigureDic);
            }
            oDA.Disconnect();

            return buildSortedList(oDic, oFigureDic);
        }

        /// <summary>
        /// Only names that gathered timing data become items. Names whose executions all had
        /// unparseable dates are skipped.
        /// </summary>
        private SortedDictionary<int, clsStatItem> buildSortedList(Hashtable oDic, Hashtable oFigureDic)
        {
            //Now take the results stored above and build the complex data we need!
            SortedDictionary<int, clsStatItem> oReturn = new SortedDictionary<int, clsStatItem>();
            foreach (DictionaryEntry oE in oDic)
            {
                string sKey = oE.Key.ToString();
                if (oFigureDic.ContainsKey(sKey))
                {
                    // The casts truncate Low and High toward zero, e.g. 2.9 seconds becomes 2.
                    // -Pos is stored as a boxed int, so the unboxing cast fails if that storage
                    // type changes.
                    clsStatItem oStat = new clsStatItem((long)double.Parse(oFigureDic[sKey + "-Low"].ToString()), (long)double.Parse(oFigureDic[sKey + "-High"].ToString()), double.Parse(oFigureDic[sKey + "-AvgTime"].ToString()), sKey, (int)oFigureDic[sKey + "-Pos"]);
                    // Instances that took other branches can run other figures under the same execution id.
                    int iPos = oStat.pos;
                    while (oReturn.ContainsKey(iPos)) iPos++;
                    // Colliding positions move to the next free slot, e.g. two items at 5 land at
                    // 5 and 6. Which item gets which slot follows Hashtable order.
                    oReturn[iPos] = oStat;
                }
            }
            return oReturn;
        }

        /// <summary>
        /// Results are keyed by the figure's name attribute, so two figures with the same name are
        /// merged. Per name it keeps a count, total, low, high and running average. Example: 4s, 6s
        /// and 2s give count 3, total 12, low 2, high 6, average 4.
        /// </summary>
        private void stepExecTimes(string sInstXML, string sStepID, ref Hashtable oFigureKeys, ref Hashtable oFigureDic)
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(sInstXML);
            string sPath = "//figure/execution";
            if (sStepID != null)
            {
                sPath = string.Format("//figure[@id='{0}']/execution", sStepID);
            }
            XmlNodeList oNodes = oDoc.SelectNodes(sPath);
            foreach (XmlElement oNode in oNodes)
            {
                string sKey = oNode.ParentNode.Attributes["name"].Value;
                // The name is recorded even when its dates do not parse, which buildSortedList
                // then skips.
                oFigureKeys[sKey] = "";
                string sStartDateTime = getDateFromNode(oNode, "startDateTime");
                string sEndDateTime = getDateFromNode(oNode, "endDateTime");
                if (sEndDateTime == "")
                {
                    // A missing end time counts the step as running up to now. TryParse reads this
                    // text back with the same current culture that produced it.
                    sEndDateTime = DateTime.Now.ToString();
                }
                DateTime dStartTime, dEndTime;
                if (DateTime.TryParse(sStartDateTime, out dStartTime) && DateTime.TryParse(sEndDateTime, out dEndTime))
                {
                    //Dates are valid.
                    TimeSpan oSpan = dEndTime - dStartTime;
                    // The count key starts as an int and becomes a long after the first increment.
                    // Reading it back through ToString handles both.
                    double dTime = oSpan.TotalSeconds;
                    if (oFigureDic.ContainsKey(sKey))
                    {
                        oFigureDic[sKey] = long.Parse(oFigureDic[sKey].ToString()) + 1;
                        oFigureDic[sKey + "-TotalTime"] = double.Parse(oFigureDic[sKey + "-TotalTime"].ToString()) + dTime;
                        if (dTime < double.Parse(oFigureDic[sKey + "-Low"].ToString()))
                        {
                            oFigureDic[sKey + "-Low"] = dTime;
                        }
                        if (dTime > double.Parse(oFigureDic[sKey + "-High"].ToString()))
                        {
                            oFigureDic[sKey + "-High"] = dTime;
                        }
                        oFigureDic[sKey + "-AvgTime"] = (double.Parse(oFigureDic[sKey + "-TotalTime"].ToString()) / double.Parse(oFigureDic[sKey].ToString()));
                    }
                    else
                    {
                        oFigureDic[sKey] = 1;
                        oFigureDic[sKey + "-TotalTime"] = dTime;
                        oFigureDic[sKey + "-Low"] = dTime;
                        oFigureDic[sKey + "-High"] = dTime;
                        oFigureDic[sKey + "-AvgTime"] = dTime;
                        // The position is the execution ID of the first execution seen for this
                        // name only.
                        oFigureDic[sKey + "-Pos"] = int.Parse(oNode.Attributes["id"].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Get the date text stored in the execution message with the given key.
        /// </summary>
        /// <param name="oNode"></param>
        /// <param name="msgKey"></param>
        /// <returns></returns>
        private string getDateFromNode(XmlElement oNode, string msgKey)
        {
            // The key is placed inside a quoted XPath literal, so it must not contain a single
            // quote.
            XmlElement oMsg = (XmlElement)oNode.SelectSingleNode(string.Format("./messages/message[@key='{0}']", msgKey));
            if (oMsg == null)
            {
                return "";
            }
            return oMsg.InnerText;
        }
        #endregion

        /// <summary>
        /// Get the most and least common path taken for an instance.  This will be a Dictionary with the minimum and maximum path taken.
        /// The label in each item will contain the ID of an instance that took that path through the definition.
        /// </summary>
        /// <param name="sDefinitionID">Definition ID</param>
        /// <returns>SortedDictionary of clsStatItem keyed by MaxInstance and MinInstance.</returns>
        public SortedDictionary<string, clsStatItem> getMostLeastCommonPath(string sDefinitionID) {
            // Groups instances by their figure path and keeps the last instance ID seen for each
            // path. The most frequent count goes in high, the least frequent in low, and the label
            // holds the instance ID. Example: paths A×3, B×1, C×3 give max 3 (A) and min 1 (B). On
            // ties the first path in Dictionary order wins.
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            DataTable dt = oDA.GetDataTable(string.Format("SELECT instanceID, instanceXML FROM deInstances WHERE defID='{0}'", modGlobal.sqlValue(sDefinitionID)));
            SortedDictionary<string, clsStatItem> oReturn = new SortedDictionary<string, clsStatItem>();
            Dictionary<string, int> oDic = new Dictionary<string, int>();
            Hashtable oPathInstanceIDs = new Hashtable();
            foreach (DataRow oRow in dt.Rows)
            {
                string sInstanceID = oRow["INSTANCEID"].ToString();
                string sPath = getPath(oRow["INSTANCEXML"].ToString());
                if (oDic.ContainsKey(sPath))
                {
                    oDic[sPath] = oDic[sPath] + 1;
                }
                else
                {
                    oDic[sPath] = 1;
                }
                oPathInstanceIDs[sPath] = sInstanceID;
            }
            oDA.Disconnect();
            //Determine the min and the max
            int iMax = 0;
            // 10000 marks "not yet set"; with no instances it is reported as 0 below.
            int iMin = 10000;
            string minPathInstanceID = "";
            string maxPathInstanceID = "";
            foreach (KeyValuePair<string, int> p in oDic)
            {
                //Determine the "high"
                if (p.Value > iMax)
                {
                    iMax = p.Value;
                    maxPathInstanceID = oPathInstanceIDs[p.Key].ToString();
                }

                //Determine the "low"
                if (p.Value < iMin)
                {
                    iMin = p.Value;
                    minPathInstanceID = oPathInstanceIDs[p.Key].ToString();
                }
            }
            if (iMin == 10000)
            {
                iMin = 0;
            }
            oReturn["MaxInstance"] = (new clsStatItem(0, iMax, 0, maxPathInstanceID));
            oReturn["MinInstance"] = (new clsStatItem(iMin, 0, 0, minPathInstanceID));
            return oReturn;
        }

        /// <summary>
        /// Return the audit trail based on the instance XML.
        /// </summary>
        /// <param name="sInstanceXML">Instance XML.</param>
        /// <returns>DataTable</returns>
        public DataTable getAuditTrailForInstance(string sInstanceXML)
        {
            // Produces one row per message, ordered by execution ID and then by message order
            // within that execution. INDEX runs from 1.
            DataTable dt = new DataTable();
            dt.Columns.Add("INDEX", typeof(int));
            dt.Columns.Add("EXECID", typeof(int));
            dt.Columns.Add("ITERATION", typeof(int));
            dt.Columns.Add("STEPTYPE", typeof(string));
            dt.Columns.Add("STEPNAME", typeof(string));
            dt.Columns.Add("KEY", typeof(string));
            dt.Columns.Add("MSG", typeof(string));

            //Get just the execution IDs in sorted order.
            List<int> execIDs = new List<int>();
            XmlDocument oInstance = new XmlDocument();
            oInstance.LoadXml(sInstanceXML);
            // A synchronize figure waiting for its other branches has a run with no id yet.
            XmlNodeList oIDs = oInstance.SelectNodes("//figure/execution[@id]");
            foreach (XmlElement oNode in oIDs)
            {
                int execID = int.Parse(oNode.Attributes["id"].Value);
                execIDs.Add(execID);
            }
            execIDs.Sort();

            //Loop through and build the return datatable.
            int index = 1;
            foreach (int execID in execIDs)
            {
                XmlNodeList oMsgs = oInstance.SelectNodes(string.Format("//figure/execution[@id='{0}']/messages/message", execID));
                if (oMsgs != null)
                {
                    foreach (XmlElement oNode in oMsgs)
                    {
                        // The message's parent is messages, its grandparent is the execution
                        // (iteration), and the next level up is the figure (type, name). A missing
                        // attribute throws.
                        int iteration = int.Parse(oNode.ParentNode.ParentNode.Attributes["iteration"].Value);
                        string stepType = oNode.ParentNode.ParentNode.ParentNode.Attributes["type"].Value;
                        string stepName = oNode.ParentNode.ParentNode.ParentNode.Attributes["name"].Value;
                        dt.Rows.Add(index, execID, iteration, stepType, stepName, oNode.Attributes["key"].Value, oNode.InnerText);
                        index++;
                    }
                }
            }

            return dt;
        }
        #region Helpers

        /// <summary>
        /// Joins the figure IDs with "|" in execution-ID order, e.g. executions 3→B and 1→A give
        /// "A|B". A repeated execution ID keeps the later figure. No executions gives an empty
        /// string.
        /// </summary>
        private string getPath(string sInstanceXML) {
            //Build the path.
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(sInstanceXML);
            string sPath = "//figure/execution[@id]";
            StringBuilder sbPath = new StringBuilder();
            XmlNodeList oNodes = oDoc.SelectNodes(sPath);
            SortedList<int, string> oSorted = new SortedList<int, string>();
            foreach (XmlElement oNode in oNodes)
            {
                int iExecID = int.Parse(oNode.Attributes["id"].Value);
                string sFigureID = oNode.ParentNode.Attributes["id"].Value;
                oSorted[iExecID] = sFigureID;
            }

            //Built he list of ids in order!
            foreach (KeyValuePair<int, string> p in oSorted)
            {
                sbPath.Append(p.Value);
                sbPath.Append("|");
            }
            if (sbPath.Length > 0)
            {
                sbPath = sbPath.Remove(sbPath.Length - 1, 1);
            }
            return sbPath.ToString();
        }

        #endregion

        /// <summary>
        /// Returns figure executions keyed by execution ID. Throws when the instance ID matches no
        /// row.
        /// </summary>
        public SortedList<int, XmlElement> getVariableStates(string sInstanceID, ref Hashtable oVarsDic)
        {
            SortedList<int, XmlElement> oReturn = new SortedList<int, XmlElement>();
            deDataAccess.clsDataAccess oDA = new deDataAccess.clsDataAccess(m_connectString, true);
            DataTable dtInstance = oDA.GetDataTable(string.Format("SELECT instanceXML FROM deInstances WHERE instanceID='{0}'", modGlobal.sqlValue(sInstanceID)));
            oDA.Disconnect();
            Hashtable oDic = new Hashtable();
            string sInstance = dtInstance.Rows[0]["instanceXML"].ToString();

            //Get the history.
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(sInstance);
            XmlNodeList oNodes = oDoc.SelectNodes("//execution[@id]");
            bool bMasterVarsRead = false;
            foreach (XmlElement oNode in oNodes)
            {
                if (oNode.ParentNode.Name == "figure")
                {
                    //figure.
                    int execID = int.Parse(oNode.Attributes["id"].Value);
                    // This marks the in-memory element only; the stored instance XML is not
                    // changed.
                    oNode.SetAttribute("figureType", oNode.ParentNode.Attributes["type"].Value);
                    oReturn[execID] = oNode;
                    if (!bMasterVarsRead)
                    {
                        //Pull off the master variables.
                        XmlNodeList oMasterVars = oNode.SelectNodes("//masterVariables/variable");
                        // The path starts with //, so it searches the whole document rather than
                        // this execution. It is read once, and the names are added with empty
                        // values.
                        foreach (XmlElement oMVar in oMasterVars)
                        {
                            oVarsDic[oMVar.GetAttribute("name")] = "";
                        }
                        bMasterVarsRead = true;
                    }
                }
            }
            return oReturn;
        }
    }
}
