using System;
using System.IO;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Linq;

using welraLia.deDataAccess;
using welraLia.taldaRo;
using System.Drawing;


using MySql.Data;
using MySql.Data.MySqlClient;

using Aspose.Words;
using Aspose.Words.Tables;

namespace welraLia.valtaLio
{
    public class deInstance
    {
        
        string m_connectString = "";
        string m_instanceID = "";
        /// <summary>
        /// Used as initiatorID in execute(). Design, config and cleanup calls use m_externalUserID
        /// instead.
        /// </summary>
        string m_userID = ""; // WHO IS STARTING OFF THE WORKFLOW. THIS COULD BE AND USUALLY IS DIFFERENT THAN EXTERNAL USER ID
        string m_sError = "";
        connectionType m_oConnType;

        string m_externalUserID = ""; //WHO TRIGGERS A STEP RELEASE/COMPLETION (IF DIFFERENT FROM SMTP HEADER -- E.G., ADMIN)

        public deInstance(string databaseConnectString, string instanceID, string externalUserID, string userID)
        {
            m_connectString = databaseConnectString;
            m_instanceID = instanceID;
            m_externalUserID = externalUserID;
            m_userID = userID;
            // The connection type is fixed at construction and chooses the date syntax that
            // getDateForDB returns.
            m_oConnType = modGlobal.getConnectionType(m_connectString);
        }

        private static string sqlText(string sValue)
        {
            // Single quotes are doubled for SQL string literals. This is the only escaping applied
            // before values are put into the SQL built in this class.
            return sValue == null ? null : sValue.Replace("'", "''");
        }
        
        //Generate the report and return the stream

        public System.IO.MemoryStream GenerateReport(string imageFilesPath, string userID,string cropImgFolderPath)
        {


            
             // The stream is returned rewound to position 0. The caller owns it and must dispose
             // of it.
             MemoryStream m = new MemoryStream();
          
          
            Aspose.Words.License license = new Aspose.Words.License();
            // The license file is loaded by relative path. If it cannot be found, SetLicense
            // throws and no report is built.
            license.SetLicense("Aspose.Total.lic");

            deDesign oDesign = new deDesign(m_connectString, userID);

            Document doc = new Document();
            DocumentBuilder builder = new DocumentBuilder(doc);
            builder.PageSetup.LeftMargin = 50;
            builder.PageSetup.RightMargin = 50;
            builder.PageSetup.TopMargin = 25;
            builder.PageSetup.BottomMargin = 25;

            
            
            // Hashtable keys come back in upper case, as the lookups below show. A missing column
            // or a null value makes ToString throw.
            Hashtable instanceProperties = this.getProperties(new string[]{
                "instanceName",
                "startDateTime",
                "endDateTime",
                "status",
                "defID"
            });

            deDefinition definition = oDesign.getDefinition(instanceProperties["DEFID"].ToString());
            Hashtable defProperties = definition.getProperties(new string[]{
                "DEFNAME"
            });

            builder.InsertHtml("<h2><font color=blue>" + instanceProperties["INSTANCENAME"].ToString() + "</font></h2>");
            builder.InsertHtml("<b>Start date/time:</b>" + instanceProperties["STARTDATETIME"].ToString());
            builder.InsertHtml("<br/>");

            builder.InsertHtml("<b>End date/time:</b>" + instanceProperties["ENDDATETIME"].ToString());
            builder.InsertHtml("<br/>");

            builder.InsertHtml("<b>Status:</b>" + instanceProperties["STATUS"].ToString());
            builder.InsertHtml("<br/>");

            if (defProperties["DEFNAME"] != null)
            {
                builder.InsertHtml("<b>Definition Name:</b>" + defProperties["DEFNAME"].ToString());
            }

            builder.InsertHtml("<hr></hr>");
            builder.InsertHtml("<h2>executed step iterations :</h2>");
            
            clsUIModel model = this.getUIModel();
            SortedList<int, clsExecutionIteration> steps = model.getExecutionIterations();

            foreach (clsExecutionIteration step in steps.Values)
            {
                deStepExecutionInfo stepInfo = this.getStepExecutionInformaton(step.getFigure().id, step.iterationNumber());

                SortedList<string, string> variableList = stepInfo.getVariableList();
                SortedList<string, string> propertyList = stepInfo.getPropertyList();
               
                // Icons are looked up as images\<stepType>.png under imageFilesPath. A missing
                // icon is skipped, so the step is still listed.
                string imgPath = string.Format("{0}\\images\\{1}.png", imageFilesPath, stepInfo.stepType);
                if (System.IO.File.Exists(imgPath))
                {
                    builder.InsertImage(imgPath, 40, 40);
                }

                builder.Write(string.Format("{0}[{1}]", stepInfo.stepName, step.iterationNumber())); //Step Name

                builder.InsertHtml("<h6><font color=blue>Step Type: </font>" + stepInfo.stepType + "</h6>");
                builder.InsertHtml("<h6><font color=blue>Execution Iteration: </font>" + stepInfo.iterationNumber + "</h6>");
                builder.InsertHtml("<h6><font color=blue>Step Status: </font>" + stepInfo.stepExecStatus + "</h6>");
                builder.InsertHtml("<h6><font color=blue>Step Return Value: </font>" + stepInfo.returnValue + "</h6>");
                builder.InsertHtml("<h6><font color=blue>Step Started At: </font>" + stepInfo.startDateTime + "</h6>");
                builder.InsertHtml("<h6><font color=blue>Step Ended At: </font>" + stepInfo.endDateTime + "</h6>");

                builder.InsertHtml("<h6><font color=blue>variables:</font></h6>");

                builder.StartTable();

                foreach (KeyValuePair<string, string> variable in variableList)
                {
                    builder.InsertCell();
                    builder.CellFormat.Width = 150;
                    builder.Write(variable.Key);
                    builder.InsertCell();
                    builder.CellFormat.Width = 360;
                    builder.Write(variable.Value);
                    builder.EndRow();
                }

                builder.EndTable();
                builder.InsertHtml(Environment.NewLine);
                builder.InsertHtml("<h6><font color=blue>properties:</font></h6>");

                builder.StartTable();
                foreach (KeyValuePair<string, string> p in propertyList)
                {
                    builder.InsertCell();
                    builder.CellFormat.Width = 150;
                    builder.Write(p.Key);
                    builder.InsertCell();
                    builder.CellFormat.Width = 360;
                    builder.Write(p.Value);
                    builder.EndRow();
                    // Inside a row loop, this writes a line break after each property row.
                    builder.InsertHtml(Environment.NewLine);
                }

                builder.EndTable();

                builder.InsertHtml("<h6><font color=red>Errors: </font></h6>" + stepInfo.errorMessage);
               
            }
            #region Process Data

            SortedList<string, clsFigure> notExecutedSteps = model.getNotExecutedFigures();
            if (notExecutedSteps.Count > 0)
            {
                builder.InsertHtml("<h2>not executed step :</h2>");
                builder.InsertHtml("<h6>List of variables:</h6>");

                SortedList<string, clsFigure> figures = model.getFigures();
                // The pending section assumes the design has a figure of type "start". Without
                // one, startStep is null and the next line throws.
                clsFigure startStep = figures.FirstOrDefault(i => i.Value.type == "start").Value;

                // APPENDING INSTANCE ID + INITIATOR ID SINCE THE START STEP VARIABLES DONT DEFINE THIS OBJECT PROPERTIES
                Hashtable startProps = startStep.getProperties();
                string sVariables = startProps.ContainsKey("variables") ? startProps["variables"].ToString() : string.Empty;
                // instanceID and initiatorID are appended because execute() always injects them,
                // even though the start step does not declare them. If no variables are declared,
                // the list starts with "|", and the blank entry is skipped below.
                sVariables = sVariables + "|instanceID:String|initiatorID:String";
                
                // make sure we seperate by pipes
                builder.StartTable();
                // Each entry is expected in the form name:type. An entry without a colon makes [1]
                // throw.
                string[] aVariables = sVariables.Split('|');
                foreach (string s in aVariables)
                {
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        builder.InsertCell();
                        builder.CellFormat.Width = 150;
                        builder.Write(s.Split(':')[0]);
                        builder.InsertCell();
                        builder.CellFormat.Width = 75;
                        builder.Write(s.Split(':')[1]);
                        builder.EndRow();
                    }
                }
                builder.EndTable();
               

                foreach (var kvp in notExecutedSteps)
                {
                    builder.StartTable();
                    clsFigure notExecStep = model.getFigure(kvp.Key);
                    Hashtable oProperties = notExecStep.getProperties();

                    builder.InsertCell();
                    // A borderless cell 610 wide holds each pending step, with its icon, name and
                    // a nested property table.
                    builder.CellFormat.Borders.LineWidth = 0;
                    builder.CellFormat.Width = 610;
                    string imgPath = string.Format("{0}\\images\\{1}.png", imageFilesPath, notExecStep.type);
                    if (System.IO.File.Exists(imgPath))
                    {
                        builder.InsertImage(imgPath, 40, 40);
                    }
                    builder.Write(notExecStep.name);

                    builder.StartTable();
                    foreach (DictionaryEntry x in oProperties)
                    {
                        builder.InsertCell();
                        builder.CellFormat.Width = 150;
                        builder.Write(x.Key.ToString());
                        builder.InsertCell();
                        builder.CellFormat.Width = 360;
                        builder.Write(x.Value.ToString());
                        builder.EndRow();
                    }
                    builder.EndTable();
                    
                    

                    builder.Write(Environment.NewLine);
                    builder.EndRow();
                    builder.EndTable();
                }
            }
            #endregion
            // Every file in the crop folder is appended as an image in directory order. A file
            // that is not an image makes InsertImage throw.
            if (Directory.Exists(cropImgFolderPath))
            {
                string[] cropImages = Directory.GetFiles(cropImgFolderPath);
                foreach (string cropImage in cropImages)
                {
                    builder.InsertImage(cropImage);
                }
            }
            doc.Save(m, Aspose.Words.SaveFormat.Pdf);
            m.Position = 0;
            return m;
        }
 		/// <summary>
        /// Adds a message to a specific step/iteration
        /// </summary>
        /// <param name="sStep">The Step ID</param>
        /// <param name="iIteration">The Execution iteration number for the step</param>
        /// <param name="sKey">Key for the message to add (e.g., "WSErrors")</param>
        /// <param name="sMessage">The message to add (e.g., "Execution of WebService failed. Message was 'Couldn't find WebService method.'")</param>
        /// <returns></returns>
        public bool addMessageToExecutionIteration(string sStep, int iIteration, string sKey, string sMessage)
        {
            Hashtable oProps = this.getProperties(new string[] { "INSTANCEXML" });
            string sXml = oProps["INSTANCEXML"].ToString();

            XmlDocument oXML = new XmlDocument();
            oXML.LoadXml(sXml);

            // sStep goes into the XPath without escaping, so an ID that contains an apostrophe
            // breaks the expression.
            string sXpath = string.Format("//figure[@id='{0}']/execution[@iteration='{1}']/messages", sStep, iIteration);

            XmlElement oMsgsElement = oXML.SelectSingleNode(sXpath) as XmlElement;
            // If the step, the iteration or its messages element is missing, nothing is stored and
            // false is returned.
            if (oMsgsElement == null)
            {
                return false;
            }

            // The new index is one more than the current child count. With 2 messages present, the
            // new one gets index 3. Any non-message child nodes also count toward this number.
            int iCnt = oMsgsElement.ChildNodes.Count + 1;

            XmlElement oElement = oXML.CreateElement("message");
            oElement.SetAttribute("key", sKey);
            oElement.SetAttribute("index", iCnt.ToString());

            // CDATA keeps quotes and angle brackets in the message text as written. A message that
            // contains "]]>" cannot go into one CDATA section.
            XmlCDataSection oCData = oXML.CreateCDataSection(sMessage);
            oElement.AppendChild(oCData);

            oMsgsElement.AppendChild(oElement);

            updateInstanceXML(oXML.OuterXml);
            return true;
        }

        public deStepExecutionInfo getStepExecutionInformaton(string stepID, int iterationNumber)
        {
            return new deStepExecutionInfo(this, stepID, iterationNumber);
        }

        public bool getStartAfterReset(ref string sFigureID, ref string sReturnVal)
        {
            Hashtable oProps = this.getProperties(new string[] { "INSTANCEXML" });
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsUIModel model = new clsUIModel(d.getConfig());
            model.loadModelXML(oProps["INSTANCEXML"].ToString());
            return model.getStartAfterReset(ref sFigureID, ref sReturnVal);
        }

        public SortedList<string, clsFigure> getSteps()
        {
            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsUIModel model = new clsUIModel(d.getConfig());
            model.loadModelXML(oProps["INSTANCEXML"].ToString());
            return model.getFigures();
        }

        public clsFigure getStep(string sStepID)
        {
            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsUIModel model = new clsUIModel(d.getConfig());
            model.loadModelXML(oProps["INSTANCEXML"].ToString());
            return model.getFigure(sStepID);
        }

        public Hashtable getStartVariables()
        {
            Hashtable oProps = this.getProperties(new string[] { "INSTANCEXML"});
            string sXml = oProps["INSTANCEXML"].ToString();

            return modGlobal.getStartupVariables(sXml);
        }

        public List<string> getRequiredVariables()
        {
            Hashtable oProps = this.getProperties(new string[] { "INSTANCEXML" });
            string sXml = oProps["INSTANCEXML"].ToString();
            List<string> reqVariables = new List<string>();

            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(sXml);

            XmlElement oElement = oDoc.SelectSingleNode("//figure[@type='start']/properties/property[@name='requiredVars']") as XmlElement;
            if (oElement == null)
            {
                return reqVariables;
            }

            // A present but empty requiredVars property yields a list with one empty string, not
            // an empty list.
            reqVariables = oElement.InnerText.Split('|').ToList();
            return reqVariables;
        }

        /// <summary>
        /// Gets the execution iterations.
        /// </summary>
        /// <returns></returns>
        public SortedList<int, clsExecutionIteration> getExecutionIterations()
        {

        
            Hashtable oProps = this.getProperties("INSTANCEXML");

            // An unknown instance ID gives an empty list rather than an exception.
            if (oProps.Count == 0) 
            {
                return new SortedList<int, clsExecutionIteration>();
            }
            
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();

            clsUIModel oUIModel = new clsUIModel(oConfig);
            oUIModel.loadModelXML(oProps["INSTANCEXML"].ToString());

            return oUIModel.getExecutionIterations();
            
        }

        /// <summary>
        /// Removes the instance that are created for a step while it was executed for current iteration.
        /// </summary>
        /// <param name="oCleanupItems">The execution iterations to clean up.</param>
        private void cleanupStepInstanceDataForResetStep(Dictionary<int, clsExecutionIteration> oCleanupItems)
        {
            deRuntime oDeRuntime = new deRuntime(m_connectString, m_externalUserID);

            foreach (var entry in oCleanupItems)
            {
                //Cleaning iteration data
                clsExecutionIteration executedStep = entry.Value;

                // The number is kept before removeIteration runs, so the outgoing links drop the
                // same iteration as the figure.
                int iterationNum = executedStep.iterationNumber();
                clsFigure figure = executedStep.getFigure();

                //clean deTasks
                string sSQL = string.Format("DELETE FROM deTasks WHERE deInstanceID='{0}' AND deStepID='{1}' AND deIteration='{2}'",
                                            sqlText(this.instanceID), sqlText(figure.id), executedStep.iterationNumber().ToString());

                clsDataAccess oDb = new clsDataAccess(m_connectString,true);
                oDb.NonQuery(sSQL);
                m_sError = oDb.lastError;

                //clean deXLinks
                sSQL = string.Format("DELETE FROM deXLinks WHERE instanceID='{0}' AND iteration={1} AND stepID='{2}'",
                                            sqlText(this.instanceID), executedStep.iterationNumber(), sqlText(figure.id));

                oDb.NonQuery(sSQL);
                m_sError = oDb.lastError;

                //cleaning the sub workflow data
                sSQL = string.Format("SELECT instanceID FROM deInstances WHERE parentInstanceID='{0}' AND parentStepID='{1}' AND parentStepIteration='{2}'",
                                            sqlText(this.instanceID), sqlText(figure.id), executedStep.iterationNumber().ToString());

                DataTable dt = oDb.GetDataTable(sSQL);
                m_sError = oDb.lastError;
                oDb.Disconnect();

                foreach (System.Data.DataRow oRow in dt.Rows)
                {
                    string childInstanceId = oRow["INSTANCEID"].ToString();
                    oDeRuntime.removeInstance(childInstanceId);
                }

                //remove the executioniteration from the figure and out going links
                figure.removeIteration(executedStep);
                List<clsConnection> outlinks = figure.getOutGoingConnections();
                // The connection list is walked by index with a count taken before the loop.
                // clsConnection.removeIteration acts on the link and must not change this list.
                int iOutlinkCnt = outlinks.Count;
                for(int i = 0; i < iOutlinkCnt; i ++)
                {
                    clsConnection link = outlinks[i];
                    link.removeIteration(iterationNum);
                }

            }
        }
	
	/// <summary>
        /// This function resets the instance to one step before the specified stepId
        /// For example: Step1 -> step2 -> step3 (Current) -> step4 (waiting)
        /// calling resetBackToLastFigureIteration("Step2") will reset the instance to one state after Step1 and one state before Step3
        /// i.e.., then the instance will be
        /// Step1 -> step2 (waiting) -> step3 (not executed) -> step4 (not executed)
        /// </summary>
        /// <returns></returns>
        public bool resetBackToLastFigureIteration(string sStepID)
        {
            Hashtable oProps = this.getProperties("INSTANCEXML");

            Dictionary<int, clsExecutionIteration> modelCleanupItems = new Dictionary<int, clsExecutionIteration>();
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);
            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.resetBackToLastFigureIteration(sStepID, ref modelCleanupItems);
            cleanupStepInstanceDataForResetStep(modelCleanupItems);

            // A failed model reset is returned as it is, and the instance is left unchanged.
            bRetVal = bRetVal && updateInstanceXML(model.getModelXML(), executionStatus.Reset);
            return bRetVal;
        }
        /// <summary>
        /// This function resets the instance to one state after the specified step id
        /// For example: Step1 -> step2 -> step3 (Waiting) -> step4 (not executed)
        /// calling resetBackToFirstFigureIteration("Step2") will reset the instance to
        /// Step1 -> step2 -> step3 (Waiting) -> step4 (not executed)
        /// i.e.., then the instance will be
        /// Step1 -> step2 (waiting) -> step3 (not executed) -> step4 (not executed)
        /// </summary>
        /// <returns></returns>
        public bool resetBackToFirstFigureIteration(string sStepID)
        {
            Hashtable oProps = this.getProperties("INSTANCEXML");

            Dictionary<int, clsExecutionIteration> modelCleanupItems = new Dictionary<int, clsExecutionIteration>();
            
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);
            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.resetBackToFirstFigureIteration(sStepID, ref modelCleanupItems);
            cleanupStepInstanceDataForResetStep(modelCleanupItems);

            // A failed model reset is returned as it is, and the instance is left unchanged.
            bRetVal = bRetVal && updateInstanceXML(model.getModelXML(), executionStatus.Reset);
            return bRetVal;
        }

        public bool resetBackToFigure(string sStepID, string sIterationNumber)
        {
            Hashtable oProps = this.getProperties("INSTANCEXML");

            Dictionary<int, clsExecutionIteration> modelCleanupItems = new Dictionary<int, clsExecutionIteration>();
            
            deDesign d = new deDesign(m_connectString, m_externalUserID); 
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);
            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.resetBackToFigure(sStepID,sIterationNumber,ref modelCleanupItems);
            // Database cleanup runs before the XML save. If the save then fails, tasks, links and
            // child instances are already gone while the stored XML still lists the iterations.
            cleanupStepInstanceDataForResetStep(modelCleanupItems);

            bRetVal = bRetVal && updateInstanceXML(model.getModelXML(), executionStatus.Reset);
            return bRetVal;
        }

        public bool resetBackToFigure(string sExecutionID)
        {
            Hashtable oProps = this.getProperties("INSTANCEXML");
            Dictionary<int, clsExecutionIteration> modelCleanupItems = new Dictionary<int, clsExecutionIteration>();

            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);
            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.resetBackToFigure(sExecutionID, ref modelCleanupItems);
            cleanupStepInstanceDataForResetStep(modelCleanupItems);

            bRetVal = bRetVal && updateInstanceXML(model.getModelXML(), executionStatus.Reset);
            return bRetVal;
        }

        public DataTable getLogMessages()
        {
            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);            
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);
            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            return model.getLogMessages();
        }

        public DataTable getTasks()
        {
            string sSQL = string.Format("SELECT deTasks.*, deUsers.deExternalUserFullName FROM deTasks INNER JOIN deUsers ON deTasks.deTaskAssignedTo = deUsers.deUserID " +
                                        "WHERE deTasks.deInstanceID='{0}' ORDER BY deIteration, deTaskCompleted DESC", sqlText(m_instanceID));

            clsDataAccess oDb = new clsDataAccess(m_connectString, true);
            DataTable outdt = oDb.GetDataTable(sSQL);
            m_sError = oDb.lastError;
            oDb.Disconnect();
            return outdt;
        }
      
        public bool createEngineAlert(string sStepID, Hashtable oInputParms, string sReturnValue)
        {
            string sInputParms = hashTableToXML(oInputParms);
            clsDataAccess oDb = new clsDataAccess(m_connectString,true);

            bool b = oDb.NonQuery(string.Format("INSERT INTO deEngineAlerts(alertID, instanceID, startStep, status, returnValue, inputParms, requestCreated) VALUES('{0}', '{1}', '{2}', 'notStarted', '{3}', '{4}', {5})",
                                    Guid.NewGuid().ToString(), sqlText(m_instanceID), sqlText(sStepID), sqlText(sReturnValue), sqlText(sInputParms), modGlobal.getDateForDB(m_oConnType)));
            
            m_sError = oDb.lastError;
            oDb.Disconnect();
            return b;
        }

        public bool reset()
        {

            try
            {
                //1. reset stauts  back to not started
                Hashtable oProps = getProperties(new string[1] { "DEFID" });
                string defID = oProps["DEFID"].ToString();
                    
                deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
                
                deDefinition oDef = oDesign.getDefinition(defID);
                oProps = oDef.getProperties(new string[1] { "DEFXML" });
                string defXML = oProps["DEFXML"].ToString();

                clsDataAccess oDb = new clsDataAccess(m_connectString, true);
                // The definition XML is read before the instance row is touched, so a missing
                // definition throws before anything changes, and the catch returns false.
                oDb.NonQuery(string.Format("UPDATE deInstances SET status='NotStarted', waitSteps='', startDateTime=NULL, endDateTime=NULL WHERE instanceID='{0}'", sqlText(m_instanceID)));


                // The instance XML is replaced with the unexecuted definition. This drops all
                // iterations, variables and messages.
                updateInstanceXML(defXML);


                //2. delete any alert or task
                oDb.NonQuery(string.Format("DELETE FROM deEngineAlerts WHERE instanceID='{0}'", sqlText(instanceID)));
                oDb.NonQuery(string.Format("DELETE FROM deTasks WHERE deInstanceID='{0}'", sqlText(instanceID)));
                oDb.NonQuery(string.Format("DELETE FROM deXLinks WHERE instanceID='{0}'", sqlText(instanceID)));

                //3. delete any sub-iteration
                modGlobal.removeSubWorkflowInstances(instanceID, m_connectString);
                oDb.Disconnect();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure partway through leaves the steps already done in place. Only the
                // error text records where it stopped.
                m_sError = ex.Message + " " + ex.StackTrace;
                return false;
            }

        }

        public Hashtable getProperties(params string[] properties)
        {
            return modGlobal.getProperties(m_connectString, m_instanceID, "instanceID", "deInstances", ref m_sError, properties);
        }

        public Hashtable getProperties()
        {
            return modGlobal.getProperties(m_connectString, m_instanceID, "instanceID", "deInstances", ref m_sError);
        }

        public string instanceID
        {
            get
            {
                return m_instanceID;
            }
        }

        public bool generateModelExecutionViewGraphic(ref string imageFileOutputPath, string imageFilesPath, ref string imageMap)
        {

            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsUIModel model = new clsUIModel(d.getConfig());
            model.loadModelXML(oProps["INSTANCEXML"].ToString());
            bool bRetVal = model.generateModelExecutionViewGraphic(ref imageFileOutputPath, imageFilesPath, ref imageMap, false);
            return bRetVal;
        }
         
        /// <summary>
        /// Generates the model execution view graphic.
        /// </summary>
        /// <param name="imageFileOutputPath">The image file output path.</param>
        /// <param name="imageFilesPath">The image files path.</param>
        /// <param name="imageMap">The image map.</param>
        /// <param name="oLabelFont">The label font for geneartin the Execution graph.</param>
        /// <param name="oLabelColor">The label color for geneartin the Execution graph.</param>
        /// <param name="oReturnFont">The return value font for geneartin the Execution graph.</param>
        /// <param name="oReturnColor">The return value color for geneartin the Execution graph.</param>
        /// <returns></returns>
        public bool generateModelExecutionViewGraphic(ref string imageFileOutputPath, string imageFilesPath, ref string imageMap, bool noTurns, Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor)
        {

            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsUIModel model = new clsUIModel(d.getConfig());
            model.loadModelXML(oProps["INSTANCEXML"].ToString());
            bool bRetVal = model.generateModelExecutionViewGraphic(ref imageFileOutputPath, imageFilesPath, ref imageMap, noTurns,oLabelFont, oLabelColor,oReturnFont,oReturnColor);
            return bRetVal;
        }

        /// <summary>
        /// Generates the model graphic.
        /// </summary>
        /// <param name="showExecution">if set to <c>true</c> [show execution].</param>
        /// <param name="imageFileOutputPath">The image file output path.</param>
        /// <param name="imageFilesPath">The image files path.</param>
        /// <param name="imageMap">The image map.</param>
        /// <param name="oLabelFont">The label font.</param>
        /// <param name="oLabelColor">Color of the label.</param>
        /// <param name="oReturnFont">The return font.</param>
        /// <param name="oReturnColor">Color of the return.</param>
        /// <param name="oExecLineColor">Color of the exec line.</param>
        /// <param name="oCompleteBoxColor">Color of the complete box.</param>
        /// <param name="oWaitBoxColor">Color of the wait box.</param>
        /// <param name="oErrorBoxColor">Color of the error box.</param>
        /// <param name="showNonExecutedPath">if set to <c>true</c> [show non executed path].</param>
        /// <returns></returns>
        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath, ref string imageMap, 
                                         Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor, 
                                         Color oExecLineColor, Color oCompleteBoxColor,Color oWaitBoxColor, Color oErrorBoxColor, bool showNonExecutedPath)
        {

            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);

            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath, ref imageMap,oLabelFont,oLabelColor,oReturnFont,oReturnColor,
                                                      oExecLineColor,oCompleteBoxColor,oWaitBoxColor,oErrorBoxColor,showNonExecutedPath);
            return bRetVal;
        }
        /// <summary>
        /// Generates the model graphic.
        /// </summary>
        /// <param name="showExecution">if set to <c>true</c> [show execution].</param>
        /// <param name="imageFileOutputPath">The image file output path.</param>
        /// <param name="imageFilesPath">The image files path.</param>
        /// <param name="imageMap">The image map.</param>
        /// <param name="oLabelFont">The label font.</param>
        /// <param name="oLabelColor">Color of the label.</param>
        /// <param name="oReturnFont">The return font.</param>
        /// <param name="oReturnColor">Color of the return.</param>
        /// <param name="oExecLineColor">Color of the exec line.</param>
        /// <param name="oCompleteBoxColor">Color of the complete box.</param>
        /// <param name="oWaitBoxColor">Color of the wait box.</param>
        /// <param name="oErrorBoxColor">Color of the error box.</param>
        /// <param name="showNonExecutedPath">if set to <c>true</c> [show non executed path].</param>
        /// <returns></returns>
        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath, ref string imageMap, 
                                         Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor, 
                                         Color oExecLineColor, Color oCompleteBoxColor, Color oWaitBoxColor, Color oErrorBoxColor, bool showNonExecutedPath, ref Dictionary<int, Point> oExecPointList)
        {

            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);

            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath, ref imageMap, oLabelFont, oLabelColor, oReturnFont, oReturnColor,
                                                      oExecLineColor, oCompleteBoxColor, oWaitBoxColor, oErrorBoxColor, showNonExecutedPath, ref oExecPointList);
            return bRetVal;
        }


        /// <summary>
        /// Generates the model graphic.
        /// </summary>
        /// <param name="showExecution">if set to <c>true</c> [show execution].</param>
        /// <param name="imageFileOutputPath">The image file output path.</param>
        /// <param name="imageFilesPath">The image files path.</param>
        /// <param name="imageMap">The image map.</param>
        /// <param name="oLabelFont">The label font.</param>
        /// <param name="oLabelColor">Color of the label.</param>
        /// <param name="oReturnFont">The return font.</param>
        /// <param name="oReturnColor">Color of the return.</param>
        /// <returns></returns>
        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath, ref string imageMap, 
                                         Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor)
        {

            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);
            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath, ref imageMap, 
                                                      oLabelFont, oLabelColor, oReturnFont, oReturnColor,
                                                        Color.LimeGreen, Color.LimeGreen, Color.Aqua, Color.Red, false);
            return bRetVal;
        }

        /// <summary>
        /// Generates the model graphic.
        /// </summary>
        /// <param name="showExecution">if set to <c>true</c> [show execution].</param>
        /// <param name="imageFileOutputPath">The image file output path.</param>
        /// <param name="imageFilesPath">The image files path.</param>
        /// <param name="imageMap">The image map.</param>
        /// <param name="oLabelFont">The label font.</param>
        /// <param name="oLabelColor">Color of the label.</param>
        /// <param name="oReturnFont">The return font.</param>
        /// <param name="oReturnColor">Color of the return.</param>
        /// <param name="showNonExecutedPath">if set to <c>true</c> [show non executed path].</param>
        /// <returns></returns>
        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath, ref string imageMap, 
                                         Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor, bool showNonExecutedPath)
        {

            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);

            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath, ref imageMap, 
                                                      oLabelFont, oLabelColor, oReturnFont, oReturnColor,
                                                        Color.LimeGreen, Color.LimeGreen, Color.Aqua, Color.Red, showNonExecutedPath);
            return bRetVal;
        }

        /// <summary>
        /// Generates the model graphic.
        /// </summary>
        /// <param name="showExecution">if set to <c>true</c> [show execution].</param>
        /// <param name="imageFileOutputPath">The image file output path.</param>
        /// <param name="imageFilesPath">The image files path.</param>
        /// <param name="imageMap">The image map.</param>
        /// <param name="oLabelFont">The label font.</param>
        /// <param name="oLabelColor">Color of the label.</param>
        /// <param name="oReturnFont">The return font.</param>
        /// <param name="oReturnColor">Color of the return.</param>
        /// <param name="oExecLineColor">Color of the exec line.</param>
        /// <param name="oCompleteBoxColor">Color of the complete box.</param>
        /// <param name="oWaitBoxColor">Color of the wait box.</param>
        /// <param name="oErrorBoxColor">Color of the error box.</param>
        /// <returns></returns>
        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath, ref string imageMap, 
                                         Font oLabelFont, Color oLabelColor, Font oReturnFont, Color oReturnColor, 
                                         Color oExecLineColor, Color oCompleteBoxColor, Color oWaitBoxColor, Color oErrorBoxColor)
        {

            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);

            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath, ref imageMap, oLabelFont, oLabelColor, oReturnFont, oReturnColor,
                                                        oExecLineColor, oCompleteBoxColor, oWaitBoxColor, oErrorBoxColor,true);
            return bRetVal;
        }
        
        /// <summary>
        /// Generates the model graphic.
        /// </summary>
        /// <param name="showExecution">if set to <c>true</c> [show execution].</param>
        /// <param name="imageFileOutputPath">The image file output path.</param>
        /// <param name="imageFilesPath">The image files path.</param>
        /// <returns></returns>
        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath)
        {

            Hashtable oProps = this.getProperties("INSTANCEXML");
            
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = d.getConfig();
            clsUIModel model = new clsUIModel(oConfig);

            model.loadModelXML(oProps["INSTANCEXML"].ToString());

            bool bRetVal = model.generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath);
            return bRetVal;
        }

        /// <summary>
        /// Changes the status.
        /// </summary>
        /// <param name="oStatus">The o status.</param>
        /// <returns></returns>
        public bool changeStatus(instanceStatus oStatus)
        {
            try
            {
                clsDataAccess oDb = new clsDataAccess(m_connectString,true);
                bool bSuccess = oDb.NonQuery(string.Format("UPDATE deInstances SET status='{0}' WHERE instanceID='{1}'", oStatus.ToString(), sqlText(m_instanceID)));
                m_sError = oDb.lastError;
                oDb.Disconnect();
                return bSuccess;
            }
            catch (Exception ex)
            {
                m_sError = ex.Message + " " + ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Gets the business object data.
        /// </summary>
        /// <returns></returns>
        public DataTable getBusinessObjectData()
        {
            try
            {
                clsDataAccess oDb = new clsDataAccess(m_connectString,true);
                DataTable dt = oDb.GetDataTable(string.Format("SELECT * FROM deXLinks WHERE instanceID='{0}' ORDER BY iteration", sqlText(m_instanceID)));
                m_sError = oDb.lastError;
                oDb.Disconnect();
                return dt;
            }
            catch (Exception ex)
            {
                m_sError = ex.Message + " " + ex.StackTrace;
                return null;
            }
        }

        public string errorMsg
        {
            get
            {
                return m_sError;
            }
        }
        public bool updateInstanceXML(string sXml, executionStatus oStatus)
        {
            try
            {
                bool bSuccess;

                XmlDocument oXml = new XmlDocument();
                oXml.LoadXml(sXml);

                // The status is written both on the XML root and in the status column, so both
                // agree once both writes succeed.
                oXml.DocumentElement.SetAttribute("status", oStatus.ToString());
                sXml = oXml.OuterXml;
                
                // try updating using update query
                clsDataAccess oDb = new clsDataAccess(m_connectString, true);
                oDb.NonQuery(string.Format("UPDATE deInstances SET status='{0}'  WHERE instanceID='{1}'", oStatus.ToString(), sqlText(m_instanceID)));
                bSuccess = modGlobal.updateInstanceXML(oDb, sXml, "instanceXML", "instanceID", m_instanceID, "deInstances", ref m_sError);
                // lastError from the connection replaces any message set by
                // modGlobal.updateInstanceXML. The result of the column update is not used.
                m_sError = oDb.lastError;
                oDb.Disconnect();
                return bSuccess;
            }
            catch (Exception ex)
            {
                m_sError = ex.Message + " " + ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Updates the instance XML.
        /// </summary>
        /// <param name="sXml">The s XML.</param>
        /// <returns></returns>
        
        public bool updateInstanceXML(string sXml)
        {
            try
            {
                clsDataAccess oDb = new clsDataAccess(m_connectString, true);
                bool bSuccess = modGlobal.updateInstanceXML(oDb, sXml, "instanceXML", "instanceID", m_instanceID, "deInstances", ref m_sError);
                
                m_sError = oDb.lastError;
                
                oDb.Disconnect();
                
                return bSuccess;
            }
            catch (Exception ex)
            {
                m_sError = ex.Message + " " + ex.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Hashtables to XML.
        /// </summary>
        /// <param name="oDic">The o dic.</param>
        /// <returns></returns>
        public string hashTableToXML(Hashtable oDic)
        {
            XmlDocument oXml = new XmlDocument();
            oXml.LoadXml("<hashtable/>");
            XmlElement oElement = oXml.SelectSingleNode("//hashtable") as XmlElement;
            foreach (DictionaryEntry d in oDic)
            {
                XmlElement oItem = oXml.CreateElement("item");
                oElement.AppendChild(oItem);
                oItem.SetAttribute("key", d.Key.ToString());
                // A null value in the table throws here.
                oItem.SetAttribute("value", d.Value.ToString());
            }
            return oXml.OuterXml;
        }

	/// <summary>
        /// Executes the WorkFlow Instance with the input parameters passed
        /// </summary>
        /// <param name="oVariableDefaultValues">The input parameters</param>
        /// <param name="bRememberInputParms">if set to <c>true</c> [remember input parms].</param>
        /// <returns></returns>
        public bool execute(Hashtable oVariableDefaultValues, bool bRememberInputParms){
        	return execute(oVariableDefaultValues,bRememberInputParms,false);
        }

        /// <summary>
        /// Executes the WorkFlowInstance with default input parameters [NULL]
        /// </summary>
        /// <returns>execution status</returns>
        public bool execute() { return execute(null, true,false); }
        /// <summary>
        /// Executes the work flow instance with default reset value false
        /// </summary>
        /// <param name="oVariableDefaultValues"></param>
        /// <returns>execution status.</returns>
        public bool execute(Hashtable oVariableDefaultValues) { return execute(oVariableDefaultValues, true,false); }
        
        // RESETINSTANCE BOOLEAN - IF THE WORKFLOW WAS HALTED FOR SOME REASON A PORT CONFLICT OR SOMETHING
        // THE USER CAN RUN THIS ENDPOINT WHICH IS CALLING EXECUTE PASSINT THE RESET TO TRUE.  WE CANNOT JUST DO THE IF STATEMENT
        // INFONT OF THE CREATEENGINEALETD IN CASE THE USER RESET ISNT AT THE BEGNNING OF THE ENGINE
        public bool execute(Hashtable oVariableDefaultValues, bool bRememberInputParms, bool resetInstance)
        {
            // A null table becomes empty so the later key writes and the XML conversion have a
            // table to work on.
            if (oVariableDefaultValues == null) {
                oVariableDefaultValues = new Hashtable();
            }

            if (bRememberInputParms)
            {
                string sInputParms = modGlobal.hashtableToXML(oVariableDefaultValues);
                Hashtable props = new Hashtable();
                props.Add("inputParms", sInputParms);
                updateProperties(props);
            }
            
            // SET HERE SO EVERY OTHER OVERLOADED EXECUTE CALL HAS THESE VARS
            oVariableDefaultValues["initiatorID"] = m_userID;
            oVariableDefaultValues["instanceID"] = m_instanceID;

            Hashtable oProps = getProperties();
            string sStatus = oProps["STATUS"] as string;
            // set to executing
            clsDataAccess oDb = new clsDataAccess(m_connectString, true);
            
            // STARTDATETIME + UPDATEDON
            // pulls the correct sql date string for the database type
            string sEncStartDate = modGlobal.getDateForDB(m_oConnType);
            // startDateTime is rewritten on every call, including a resume after a reset, so it
            // shows the latest start rather than the first one.
            bool b = oDb.NonQuery(string.Format("UPDATE deInstances SET status='executing', startDateTime={0}, updatedOn={0} WHERE instanceID='{1}'", sEncStartDate, sqlText(m_instanceID)));
            m_sError = oDb.lastError;
            oDb.Disconnect();

            // The status is read before the row is set to 'executing', so this check sees the
            // state the instance was in when the call began. Only an instance left in Reset status
            // skips the fresh start and resumes from its saved figure.
            if(sStatus != executionStatus.Reset.ToString() ){                
                if (resetInstance) {
                       // The reset happens after the row was marked 'executing', and reset() sets
                       // the status back to 'NotStarted' and clears startDateTime. The start alert
                       // is created after the reset, so the reset cannot delete it.
                       reset();
                }
                // Inputs are not applied directly. They go in with the "start" alert, and the
                // engine picks them up from there.
                b = createEngineAlert("start", oVariableDefaultValues,"");
            }
            
            // A Reset instance resumes at the figure and return value from its stored XML, and the
            // alert carries no input parameters. The start variables from the first run are
            // already in the instance XML.
            if (sStatus == executionStatus.Reset.ToString())
            {
                string sFigureID = "";
                string sReturnVal = "";
                
                b = this.getStartAfterReset(ref sFigureID, ref sReturnVal);
                // The resume alert carries an empty parameter table, not the caller's variables.
                b = createEngineAlert(sFigureID, new Hashtable(), sReturnVal);
            }
            

            return b;

        }
        /// <summary>
        /// Updates the properties.
        /// </summary>
        /// <param name="oProps">The o props.</param>
        /// <returns></returns>
        public bool updateProperties(Hashtable oProps)
        {
            // updatedOn is stamped only when the caller did not supply it in either casing. The
            // stored value is the database's current-date expression for this connection type.
            if (!oProps.ContainsKey("updatedOn") && !oProps.ContainsKey("UPDATEDON"))
            {
                // USING THE UPDATEDON PROPERTIES FIELD TO SHOW WHEN A DELETE TASK, SUBWORKFLOW, SESSION POST, ETC IS ACCOMPLISHED
                // GETS THE CURRENT DATETIME STRING SYNTAX BASED ON DBTYPE
                oProps["updatedOn"] = modGlobal.getDateForDB(m_oConnType);
            }
            bool b = modGlobal.updateProperties(m_connectString,m_instanceID ,"instanceID", "deInstances", oProps, ref m_sError);
            return b;
        }

        /// <summary>
        /// Continues the route step.
        /// </summary>
        /// <param name="sStepID">The ID of the step</param>
        /// <param name="sReturnVal">The return val (done)</param>
        /// <returns></returns>
        public bool continueRouteStep(string sStepID, string sReturnVal, string sIteration)
        {
            return continueRouteStep(sStepID, sReturnVal, sIteration, null);
        }

        /// <summary>
        /// Continues the route step.
        /// </summary>
        /// <param name="sStepID">The ID of the binder step where the workflow is currently waiting</param>
        /// <param name="sReturnVal">The return val</param>
        /// <param name="sIteration">The iteration number of the binder step where the workflow instance was waiting</param>
        /// <param name="oVariables">The resultant paraneter</param>
        /// <returns></returns>
        public bool continueRouteStep(string sStepID, string sReturnVal, string sIteration, Hashtable oVariables)
        {
            clsDataAccess oDb = new clsDataAccess(m_connectString,true);
            // Pending timeout alerts for this step of this instance are deleted before it
            // continues, so a later timeout does not fire for a step that has already finished.
            string sSQL = "DELETE FROM deEngineAlerts WHERE instanceID='" + sqlText(m_instanceID) + "' AND startStep='" + sqlText(sStepID) + "' AND returnValue='timeout'";
            oDb.NonQuery(sSQL);
            oDb.Disconnect();

            deDesign d = new deDesign(m_connectString, m_externalUserID);
            Hashtable oProps = this.getProperties("INSTANCEXML");
            string sXml = oProps["INSTANCEXML"].ToString();
            clsEngine engine = new clsEngine(sXml, d.getConfig(), m_instanceID);
            
            clsUIModel model = engine.getUIModel();
            
            clsFigure figure = model.getFigure(sStepID);
            // sIteration must parse as an integer and name an existing iteration of the figure.
            // Otherwise this throws, or a later line fails on null.
            clsExecutionIteration iteration = figure.getIteration(int.Parse(sIteration));

            iteration.setProperty("stepExecStatus", stepState.complete.ToString());

            iteration.returnValue = sReturnVal;

            // The end time is stored as a message on the iteration. It uses the server's local
            // clock and culture, not the database date expression.
            iteration.addMessage("endDateTime", DateTime.Now.ToString());
            if (oVariables != null)
            {
                foreach (DictionaryEntry oVariable in oVariables)
                {
                    iteration.updateVariable(oVariable.Key.ToString(), oVariable.Value.ToString());
                    // Each variable is written to both the iteration and the master list, so later
                    // steps see the new values. Values are stored as strings via ToString, which
                    // throws on a null value.
                    model.updateMasterVariable(oVariable.Key.ToString(), oVariable.Value.ToString());
                }
            }
            updateInstanceXML(engine.getProcessXML());
            // The XML is saved before the alert is queued, so whatever processes the alert reads
            // the completed iteration.
            createEngineAlert(sStepID, new Hashtable(), sReturnVal);
            return true;
        }

        /// <summary>
        /// Continues the parent workflow.
        /// </summary>
        /// <param name="sStepID">The s step ID.</param>
        /// <param name="sReturnVal">The s return val.</param>
        /// <param name="sIteration">The s iteration.</param>
        /// <param name="oStepState">Status of the o step.</param>
        /// <param name="oVars">The o vars.</param>
        /// <returns></returns>
        public bool continueParentWorkflow(string sStepID, string sReturnVal, string sIteration, stepState oStepState, SortedList<string,clsVariable> oVars)
        {

            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig config = d.getConfig();

            Hashtable oProps = this.getProperties();
            string xml = oProps["INSTANCEXML"].ToString();
            clsEngine engine = new clsEngine(xml, config, m_instanceID);

            clsFigure figure = engine.getUIModel().getFigure(sStepID);
            clsExecutionIteration iteration = figure.getIteration(int.Parse(sIteration));
            iteration.setProperty("stepExecStatus", oStepState.ToString());
            iteration.returnValue = sReturnVal;
            iteration.addMessage("endDateTime", DateTime.Now.ToString());

            if (oVars != null && oVars.Count > 0)
            {
                SortedList<string, clsVariable> masterVariables = engine.getUIModel().getMasterVariables();
                SortedList<string, clsVariable> resultantVariables = new SortedList<string, clsVariable>();
                // Only variables that already exist in the parent's master list are copied back.
                // Child variables with other names are dropped.
                foreach (KeyValuePair<string, clsVariable> variable in oVars)
                {
                    if (masterVariables.ContainsKey(variable.Key))
                    {
                        resultantVariables[variable.Key] = variable.Value;
                    }
                }
                iteration.updateVariables(resultantVariables);
                engine.getUIModel().updateMasterVariables(resultantVariables);
            }

            // A failed child workflow puts the parent into error. waitSteps is cleared and no
            // alert is queued, so the parent does not advance.
            if (sReturnVal == "error")
            {
                iteration.addMessage("error", "Child workflow failed...");
                engine.setStatus(executionStatus.error);
                // oProps is reused as the update set, so it is cleared first. This keeps the
                // INSTANCEXML and other columns just read from being written back here.
                oProps.Clear();
                oProps["waitSteps"] = "";
                oProps["status"] = "error";
                updateProperties(oProps);
                updateInstanceXML(engine.getProcessXML());

                return true;
            }
            updateInstanceXML(engine.getProcessXML());
            createEngineAlert(sStepID, new Hashtable(), sReturnVal);
            return true;
        }

        /// <summary>
        /// Gets the execution errors.
        /// </summary>
        /// <returns></returns>
        public XmlDocument getExecutionErrors()
        {
            Hashtable oProps = this.getProperties();
            string sXml = oProps["INSTANCEXML"].ToString();

            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(sXml);

            XmlDocument oErrorDoc = new XmlDocument();
            oErrorDoc.LoadXml("<errors/>");

            // Only executions marked stepExecStatus='error' are reported. Each figure must have id
            // and type attributes, and each execution must have iteration and id, or the lookups
            // throw.
            XmlNodeList oErrorNodes = oDoc.SelectNodes("//figure/execution[@stepExecStatus='error']");
            foreach (XmlElement oErrorNode in oErrorNodes)
            {
                XmlElement oError = oErrorDoc.CreateElement("error");
                oError.SetAttribute("stepID", oErrorNode.ParentNode.Attributes["id"].Value);
                oError.SetAttribute("stepType", oErrorNode.ParentNode.Attributes["type"].Value);
                oError.SetAttribute("iteration", oErrorNode.Attributes["iteration"].Value);
                oError.SetAttribute("execID", oErrorNode.Attributes["id"].Value);
                oError.SetAttribute("itemName", "");

                // The item name comes from the parent figure's properties, so it is the same for
                // every iteration of that step.
                XmlElement oItemName = oErrorNode.SelectSingleNode("../properties/property[@name='itemName']") as XmlElement;
                if (oItemName != null)
                {
                    oError.SetAttribute("itemName", oItemName.InnerText);
                }

                // Only the first message with key 'error' is used. If there is none, errorMsg is
                // empty.
                XmlElement oErrMsg = oErrorNode.SelectSingleNode("./messages/message[@key='error']") as XmlElement;
                string sErrMsg = "";
                if (oErrMsg != null)
                {
                    sErrMsg = oErrMsg.InnerText;
                }
                oError.SetAttribute("errorMsg", sErrMsg);

                oErrorDoc.DocumentElement.AppendChild(oError);
            }

            return oErrorDoc;
        }

        /// <summary>
        /// Gets the UI model.
        /// </summary>
        /// <returns></returns>
        public clsUIModel getUIModel()
        {
            Hashtable oProps = this.getProperties("INSTANCEXML");
            deDesign d = new deDesign(m_connectString, m_externalUserID);
            clsConfig config = d.getConfig();
            clsUIModel model = new clsUIModel(config);
            model.loadModelXML(oProps["INSTANCEXML"].ToString());
            return model;
        }

        /// <summary>
        /// Converts to business rule entity to XML type.
        /// </summary>
        /// <returns></returns>
        public XmlDocument toXML()
        {
            // All columns are read, which includes the full instance XML.
            return modGlobal.getXML("deInstance", this.getProperties());
        }

    }
}
