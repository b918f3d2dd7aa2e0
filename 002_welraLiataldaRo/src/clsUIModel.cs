using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace welraLia.taldaRo
{
    /// <summary>
    /// The process model that the engine walks: the XML kept in deDefinitions.defXML and
    /// deInstances.instanceXML, a root holding figure and connection elements, the
    /// masterVariables and the run's status.
    /// </summary>
    public partial class clsUIModel
    {
        private clsConfig m_oConfig;
        private XmlDocument m_oModelDoc = new XmlDocument();

        public clsUIModel(clsConfig oConfig)
        {
            m_oConfig = oConfig;
        }

        public void loadModelXML(string modelXML)
        {
            m_oModelDoc.LoadXml(modelXML);
        }

        public string getModelXML()
        {
            return m_oModelDoc.OuterXml;
        }

        /// <summary>
        /// Kept as the status attribute of the root; a model that never ran reads as executing.
        /// </summary>
        public executionStatus status
        {
            get
            {
                executionStatus oStatus;
                Enum.TryParse(m_oModelDoc.DocumentElement.GetAttribute("status"), out oStatus);
                return oStatus;
            }
            set { m_oModelDoc.DocumentElement.SetAttribute("status", value.ToString()); }
        }

        public string modelID
        {
            get { return m_oModelDoc.DocumentElement.GetAttribute("modelID"); }
            set { m_oModelDoc.DocumentElement.SetAttribute("modelID", value); }
        }

        /// <summary>
        /// All figures keyed by figure id.
        /// </summary>
        public SortedList<string, clsFigure> getFigures()
        {
            SortedList<string, clsFigure> oFigures = new SortedList<string, clsFigure>();
            foreach (XmlElement oFigureNode in m_oModelDoc.SelectNodes("//figure"))
            {
                oFigures[oFigureNode.GetAttribute("id")] = new clsFigure(oFigureNode);
            }
            return oFigures;
        }

        public clsFigure getFigure(string figureID)
        {
            XmlElement oFigureNode = m_oModelDoc.SelectSingleNode(string.Format("//figure[@id='{0}']", figureID)) as XmlElement;
            if (oFigureNode == null) { return null; }
            return new clsFigure(oFigureNode);
        }

        public clsFigure getStartFigure()
        {
            XmlElement oFigureNode = m_oModelDoc.SelectSingleNode("//figure[@type='start']") as XmlElement;
            if (oFigureNode == null) { return null; }
            return new clsFigure(oFigureNode);
        }

        public void addFigure(clsFigure oFigure)
        {
            m_oModelDoc.DocumentElement.AppendChild(oFigure.figureNode);
        }

        public void addConnection(clsConnection oConnection)
        {
            m_oModelDoc.DocumentElement.AppendChild(oConnection.connectionNode);
        }

        /// <summary>
        /// One past the highest execution id of any figure; the first run gets 0.
        /// </summary>
        public int getNextExecutionID()
        {
            int nextID = 0;
            foreach (XmlElement oExecNode in m_oModelDoc.SelectNodes("//figure/execution[@id]"))
            {
                int id = int.Parse(oExecNode.GetAttribute("id"));
                if (id >= nextID) { nextID = id + 1; }
            }
            return nextID;
        }

        public SortedList<string, clsVariable> getMasterVariables()
        {
            SortedList<string, clsVariable> oVarsDic = new SortedList<string, clsVariable>(StringComparer.InvariantCultureIgnoreCase);
            foreach (XmlElement oVarNode in m_oModelDoc.SelectNodes("//masterVariables/variable"))
            {
                string varName = oVarNode.GetAttribute("name");
                oVarsDic[varName] = new clsVariable(varName, oVarNode.GetAttribute("dataType"), oVarNode.InnerText);
            }
            return oVarsDic;
        }

        public void updateMasterVariables(SortedList<string, clsVariable> oVarsDic)
        {
            if (oVarsDic == null) return;

            foreach (KeyValuePair<string, clsVariable> oItem in oVarsDic)
            {
                setMasterVariable(oItem.Value.name, oItem.Value.dataType, oItem.Value.varValue);
            }
        }

        /// <summary>
        /// Sets the value of one master variable; a new one is a String.
        /// </summary>
        public void updateMasterVariable(string variableName, string variableValue)
        {
            setMasterVariable(variableName, null, variableValue);
        }

        private void setMasterVariable(string variableName, string dataType, string variableValue)
        {
            XmlElement oMasterVars = m_oModelDoc.SelectSingleNode("//masterVariables") as XmlElement;
            if (oMasterVars == null)
            {
                oMasterVars = m_oModelDoc.CreateElement("masterVariables");
                m_oModelDoc.DocumentElement.AppendChild(oMasterVars);
            }

            XmlElement oVarNode = oMasterVars.SelectSingleNode(string.Format("./variable[@name='{0}']", variableName)) as XmlElement;
            if (oVarNode == null)
            {
                oVarNode = m_oModelDoc.CreateElement("variable");
                oMasterVars.AppendChild(oVarNode);
            }

            // A value alone keeps the type the variable had.
            if (dataType == null)
            {
                dataType = oVarNode.HasAttribute("dataType") ? oVarNode.GetAttribute("dataType") : "String";
            }

            oVarNode.RemoveAll();
            oVarNode.SetAttribute("name", variableName);
            oVarNode.SetAttribute("dataType", dataType);
            oVarNode.AppendChild(m_oModelDoc.CreateCDataSection(variableValue));
        }

        public bool hasWaitSteps()
        {
            return m_oModelDoc.SelectSingleNode("//figure/execution[@stepExecStatus='wait']") != null;
        }

        /// <summary>
        /// The names of the figures that have a waiting run, joined with '|'.
        /// </summary>
        public string getWaitStepNames()
        {
            List<string> oNames = new List<string>();
            foreach (XmlElement oFigureNode in m_oModelDoc.SelectNodes("//figure[execution/@stepExecStatus='wait']"))
            {
                oNames.Add(oFigureNode.GetAttribute("name"));
            }
            return string.Join("|", oNames);
        }

        /// <summary>
        /// Every figure run that got an execution id, keyed by that id, so in the order they ran.
        /// </summary>
        public SortedList<int, clsExecutionIteration> getExecutionIterations()
        {
            SortedList<int, clsExecutionIteration> oIterations = new SortedList<int, clsExecutionIteration>();
            foreach (XmlElement oExecNode in m_oModelDoc.SelectNodes("//figure/execution[@id]"))
            {
                oIterations[int.Parse(oExecNode.GetAttribute("id"))] = new clsExecutionIteration(oExecNode);
            }
            return oIterations;
        }

        public SortedList<string, clsFigure> getNotExecutedFigures()
        {
            SortedList<string, clsFigure> oFigures = new SortedList<string, clsFigure>();
            foreach (KeyValuePair<string, clsFigure> oItem in getFigures())
            {
                if (!oItem.Value.hasExecutionIteration()) { oFigures[oItem.Key] = oItem.Value; }
            }
            return oFigures;
        }

        /// <summary>
        /// The logMessage messages of all runs in execution order.
        /// </summary>
        public DataTable getLogMessages()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("EXECID", typeof(int));
            dt.Columns.Add("STEPID", typeof(string));
            dt.Columns.Add("STEPNAME", typeof(string));
            dt.Columns.Add("ITERATION", typeof(int));
            dt.Columns.Add("MSG", typeof(string));

            foreach (KeyValuePair<int, clsExecutionIteration> oItem in getExecutionIterations())
            {
                clsFigure oFigure = oItem.Value.getFigure();
                XmlNode oExecNode = oFigure.figureNode.SelectSingleNode(string.Format("./execution[@id='{0}']", oItem.Key));
                foreach (XmlElement oMsg in oExecNode.SelectNodes("./messages/message[@key='logMessage']"))
                {
                    dt.Rows.Add(oItem.Key, oFigure.id, oFigure.name, oItem.Value.iterationNumber(), oMsg.InnerText);
                }
            }
            return dt;
        }

        /// <summary>
        /// Every path from the start figure along the outgoing connections, as figure ids joined
        /// with '|'. A path ends at a figure with no way on, or before a figure it already holds,
        /// so a loop is walked once.
        /// </summary>
        public List<String> generateAllPossiblePaths()
        {
            List<String> oPaths = new List<String>();
            clsFigure oStartFigure = getStartFigure();
            if (oStartFigure != null)
            {
                addPaths(oStartFigure, new List<string>(), oPaths);
            }
            return oPaths;
        }

        private void addPaths(clsFigure oFigure, List<string> oPath, List<String> oPaths)
        {
            oPath.Add(oFigure.id);

            bool hasNext = false;
            foreach (clsConnection oConnection in oFigure.getOutGoingConnections())
            {
                clsFigure oTarget = oConnection.getTargetFigure();
                if (oPath.Contains(oTarget.id)) continue;

                hasNext = true;
                addPaths(oTarget, oPath, oPaths);
            }

            string sPath = string.Join("|", oPath);
            if (!hasNext && !oPaths.Contains(sPath))
            {
                oPaths.Add(sPath);
            }

            oPath.RemoveAt(oPath.Count - 1);
        }

        /// <summary>
        /// Where a reset instance goes on: the latest completed run that is left, and its return
        /// value.
        /// </summary>
        public bool getStartAfterReset(ref string sFigureID, ref string sReturnVal)
        {
            foreach (KeyValuePair<int, clsExecutionIteration> oItem in getExecutionIterations().Reverse())
            {
                if (oItem.Value.getProperty("stepExecStatus") != stepState.complete.ToString()) continue;

                sFigureID = oItem.Value.getFigure().id;
                sReturnVal = oItem.Value.returnValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects the latest run of the figure and every run after it; the caller removes them.
        /// </summary>
        public bool resetBackToLastFigureIteration(string stepID, ref Dictionary<int, clsExecutionIteration> oCleanupItems)
        {
            List<clsExecutionIteration> oRuns = getFigureRuns(stepID);
            if (oRuns.Count == 0) return false;

            collectRunsFrom(oRuns[oRuns.Count - 1].id(), oCleanupItems);
            return true;
        }

        /// <summary>
        /// Collects the first run of the figure and every run after it; the caller removes them.
        /// </summary>
        public bool resetBackToFirstFigureIteration(string stepID, ref Dictionary<int, clsExecutionIteration> oCleanupItems)
        {
            List<clsExecutionIteration> oRuns = getFigureRuns(stepID);
            if (oRuns.Count == 0) return false;

            collectRunsFrom(oRuns[0].id(), oCleanupItems);
            return true;
        }

        /// <summary>
        /// Collects the given run of the figure and every run after it; the caller removes them.
        /// </summary>
        public bool resetBackToFigure(string stepID, string sIterationNumber, ref Dictionary<int, clsExecutionIteration> oCleanupItems)
        {
            clsFigure oFigure = getFigure(stepID);
            if (oFigure == null) return false;

            clsExecutionIteration oRun = oFigure.getIteration(int.Parse(sIterationNumber));
            if (oRun == null || oRun.getProperty("id").Length == 0) return false;

            collectRunsFrom(oRun.id(), oCleanupItems);
            return true;
        }

        /// <summary>
        /// Collects the run with the given execution id and every run after it; the caller removes
        /// them.
        /// </summary>
        public bool resetBackToFigure(string sExecutionID, ref Dictionary<int, clsExecutionIteration> oCleanupItems)
        {
            collectRunsFrom(int.Parse(sExecutionID), oCleanupItems);
            return oCleanupItems.Count > 0;
        }

        private List<clsExecutionIteration> getFigureRuns(string stepID)
        {
            return getExecutionIterations().Values.Where(oRun => oRun.getFigure().id == stepID).ToList();
        }

        private void collectRunsFrom(int executionID, Dictionary<int, clsExecutionIteration> oCleanupItems)
        {
            foreach (KeyValuePair<int, clsExecutionIteration> oItem in getExecutionIterations())
            {
                if (oItem.Key >= executionID) { oCleanupItems[oItem.Key] = oItem.Value; }
            }
        }
    }
}
