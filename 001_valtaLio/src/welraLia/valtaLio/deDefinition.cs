/*
 * Manages one stored workflow definition, identified by the defID, user IDs and connection string
 * given to the constructor. It reads the definition's XML from deDefinitions and loads it into a
 * fresh clsUIModel, built from deDesign's config, to draw diagrams, list paths or build a PDF
 * report with Aspose.Words. Named copies of the XML are kept as snapshots in
 * deDefinitionSnapshots. Copies are made inside the database: INSERT ... SELECT statements create
 * copied definitions and new deInstances rows. Most database methods open their own clsDataAccess
 * and disconnect before returning. Failures are reported through the boolean or null result, with
 * the message left in m_sError and read back through errorMsg.
 */
using System;
using System.Data;
using System.Collections;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using welraLia.taldaRo;
using welraLia.deDataAccess;
using System.IO;
using System.Drawing;
using Aspose.Words.Saving;
using Aspose.Words;
using Aspose.Words.Drawing;

namespace welraLia.valtaLio
{
    public class deDefinition
    {
        /// <summary>
        /// Set once in the constructor from the connection string. It picks the MySQL branch in
        /// restoreSnapshot and is passed to getDateForDB for date expressions.
        /// </summary>
        private connectionType m_oConnType;
        private string m_connectString = "";
        private string m_defID = "";
        /// <summary>
        /// Written into createdBy columns. m_externalUserID, by contrast, is only handed on to
        /// deDesign, deRuntime and deInstance.
        /// </summary>
        private string m_userID = "";
        private string m_externalUserID = "";
        /// <summary>
        /// No method clears this before starting, so after a successful call it can still hold an
        /// earlier message. The only exceptions are copyDefinition and createInstance, which
        /// overwrite it with lastError.
        /// </summary>
        private string m_sError = "";
        public deDefinition(string databaseConnectString, string defID, string externalUserID, string userID)
        {
            m_connectString = databaseConnectString;
            m_defID = defID;
            m_externalUserID = externalUserID;
            m_userID = userID;
            m_oConnType = modGlobal.getConnectionType(m_connectString);
        }

        private static string sqlValue(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal, for
            // example it's becomes it''s. Null is returned as null, which String.Format writes as
            // nothing between the quotes.
            return value == null ? null : value.Replace("'", "''");
        }

        public bool renderSnapshot(string snapshotID, string imageFileOutputPath, string imageFilesPath)
        {
            DataTable oSnapshot = getSnapshotData(snapshotID, "DEFXML");
            deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = oDesign.getConfig();
            clsUIModel oUIModel = new clsUIModel(oConfig);

            // This draws the snapshot's stored XML, not the live definition's. An unknown
            // snapshotID gives an empty table, and Rows[0] then throws.
            oUIModel.loadModelXML(oSnapshot.Rows[0]["DEFXML"].ToString());               
            // The model gets the path by ref, but this method takes it by value. Any change the
            // model makes to it is not passed back to this method's caller.
            bool rootModelGenerated = oUIModel.generateModelGraphic(false, ref imageFileOutputPath, imageFilesPath);
            return rootModelGenerated;
        }

        public bool snapshotAlreadyExists(string snapshotName)
        {
            // Only snapshots of this definition are counted. LIKE treats any % or _ in the name as
            // a wildcard, so a name can match others besides itself.
            string checkIfSnapshotNameExistsSQL = string.Format("SELECT COUNT(snapshotID) FROM deDefinitionSnapshots WHERE defID='{0}' AND snapshotName LIKE '{1}'", sqlValue(m_defID), sqlValue(snapshotName));
            clsDataAccess oDataAccessForCheck = new clsDataAccess(m_connectString, true);
            // The count is parsed from its text form, as copyDefinition does, since MySQL gives a
            // long where SQL Server gives an int.
            int nExists = int.Parse(oDataAccessForCheck.GetScalarValue(checkIfSnapshotNameExistsSQL).ToString());
            oDataAccessForCheck.Disconnect();            
            return (nExists > 0);
        }

        public DataTable getSnapshotData(string snapshotID, params string[] oFields)
        {
            string sInfoSQL = "";
            // With no field names, or a null array, every column is selected. Otherwise the names
            // are joined unchanged into the column list, so ("DEFXML", "snapshotName") gives
            // SELECT DEFXML,snapshotName.
            if (oFields == null || oFields.Length == 0)
            {
                sInfoSQL = String.Format("SELECT * FROM deDefinitionSnapshots WHERE snapshotID='{0}'", sqlValue(snapshotID));
            }
            else
            {
                sInfoSQL = String.Format("SELECT {0} FROM deDefinitionSnapshots WHERE snapshotID='{1}'", String.Join(",", oFields), sqlValue(snapshotID));
            }
            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);
            DataTable dsData = oDataAccess.GetDataTable(sInfoSQL);
            oDataAccess.Disconnect();

            return dsData;
        }

        public DataTable getListOfSnapshots()
        {
            // Newest first, by updatedOn.
            string sInfoSQL = String.Format("SELECT snapshotName, snapshotID, updatedOn FROM deDefinitionSnapshots WHERE defID='{0}' ORDER BY updatedOn DESC", sqlValue(m_defID));
            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);
            DataTable dsData = oDataAccess.GetDataTable(sInfoSQL);
            oDataAccess.Disconnect();

            return dsData;
        }

        public bool createSnapshot(string snapshotName)
        {
            // A null, empty or whitespace-only name is rejected before any database work, with the
            // reason left in errorMsg.
            if (string.IsNullOrWhiteSpace(snapshotName))
            {
                m_sError = "Snapshot name provided is invalid";
                return false;
            }

            string snapshotID = Guid.NewGuid().ToString();
            string sCreateDate = modGlobal.getDateForDB(m_oConnType);            
            // The XML is copied from the current deDefinitions row inside the database. If no row
            // has this defID, the SELECT yields nothing to insert. sCreateDate is placed without
            // quotes, so getDateForDB's text goes into the SQL as it is, and createdOn and
            // updatedOn get the same value.
            string sInsertSnapshotSQL = String.Format("INSERT INTO deDefinitionSnapshots (defID, snapshotID, snapshotName, defXML, createdBy, createdOn, updatedOn) SELECT defID, '{0}', '{1}', defXML, '{2}', {3}, {4} FROM deDefinitions WHERE defID='{5}'",
                snapshotID, sqlValue(snapshotName), sqlValue(m_userID), sCreateDate, sCreateDate, sqlValue(m_defID));

            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);
            bool saved = oDataAccess.NonQuery(sInsertSnapshotSQL);
            oDataAccess.Disconnect();
            return saved;
        }

        public bool removeSnapshot(string snapshotID)
        {
            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);
            // Matching on defID as well means a snapshotID that belongs to another definition
            // deletes nothing.
            bool deleted = oDataAccess.NonQuery(String.Format("DELETE FROM deDefinitionSnapshots WHERE defID='{0}' AND snapshotID='{1}'", sqlValue(m_defID), sqlValue(snapshotID)));
            oDataAccess.Disconnect();
            return deleted;
        }

        public bool removeAllSnapshots()
        {
            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);
            bool deleted = oDataAccess.NonQuery(String.Format("DELETE FROM deDefinitionSnapshots WHERE defID='{0}'", sqlValue(m_defID)));
            oDataAccess.Disconnect();
            return deleted;
        }

        public bool restoreSnapshot(string snapshotID)
        {
            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);
            // The snapshot is looked up by both defID and snapshotID, so a snapshot saved under
            // another definition never overwrites this one; updatedOn is set by the database clock.
            bool updated;
            // MySQL has no UPDATE ... FROM; it joins the two tables in the UPDATE itself.
            if (m_oConnType == connectionType.MySQL)
            {
                MySql.Data.MySqlClient.MySqlCommand oCommand = new MySql.Data.MySqlClient.MySqlCommand("UPDATE deDefinitions INNER JOIN deDefinitionSnapshots ON deDefinitions.defID = deDefinitionSnapshots.defID SET deDefinitions.defXML=deDefinitionSnapshots.defXML, deDefinitions.updatedOn = NOW() WHERE deDefinitions.defID=@defID AND deDefinitionSnapshots.snapshotID=@snapshotID");
                oCommand.Parameters.AddWithValue("@defID", m_defID);
                oCommand.Parameters.AddWithValue("@snapshotID", snapshotID);
                updated = oDataAccess.NonQuery(ref oCommand);
            }
            else
            {
                // The EXISTS test stops the update when no matching snapshot exists. Without it,
                // the subquery would return no row and defXML would be set to NULL.
                string updateDefinitionSql = @"UPDATE deDefinitions SET defXML=(SELECT defXML FROM deDefinitionSnapshots WHERE defID='{0}' AND snapshotID='{1}'), updatedOn = {2} WHERE defID='{0}' AND EXISTS (SELECT snapshotID FROM deDefinitionSnapshots WHERE defID='{0}' AND snapshotID='{1}')";
                updated = oDataAccess.NonQuery(string.Format(updateDefinitionSql, sqlValue(m_defID), sqlValue(snapshotID), modGlobal.getDateForDB(m_oConnType)));
            }
            oDataAccess.Disconnect();
            return updated;
        }

        public System.IO.MemoryStream GenerateReport(string imageFilesPath, string cropImgFolderPath)
        {
            MemoryStream result = new MemoryStream();
            License license = new License();
            // The licence is loaded by bare file name, so it is looked up relative to the
            // process's working directory. This happens before any document is built.
            license.SetLicense("Aspose.Total.lic");
            clsUIModel oDefModel = getUIModel();

            Document doc = new Document();
            DocumentBuilder builder = new DocumentBuilder(doc);
            // PageSetup margins are in points.
            builder.PageSetup.LeftMargin = 50;
            builder.PageSetup.RightMargin = 50;
            builder.PageSetup.TopMargin = 25;
            builder.PageSetup.BottomMargin = 25;

            // getUIModel returns null when the stored XML is empty. The report is then a one-line
            // PDF with only this message.
            if (oDefModel == null)
            {
                builder.InsertHtml("<h2><font color=red>Definition does not have items that to be included in report</font></h2>");
                doc.Save(result, SaveFormat.Pdf);
                result.Position = 0;
                return result;
            }

            // The values come back under upper-case keys, as the DEFNAME and CREATEDON lookups
            // below show.
            Hashtable definitionProps = this.getProperties("defName", "createdOn");

            builder.InsertHtml("<h2><font color=blue>" + definitionProps["DEFNAME"].ToString() + "</font></h2>");
            builder.InsertHtml("<b>Created Date:</b>" + definitionProps["CREATEDON"].ToString());
            builder.InsertHtml("<hr></hr>");
            builder.InsertHtml("<h2>List of variables:</h2>");

            SortedList<string, clsFigure> oFigures = oDefModel.getFigures();
            clsFigure oStartFigure = oDefModel.getStartFigure();
            Hashtable figureProps = oStartFigure.getProperties();
            // Variables are stored as name:type items joined by '|'. The two built-in variables
            // are added to the end, so "amount:Number" becomes
            // "amount:Number|instanceID:String|initiatorID:String".
            string definitionVariables = figureProps.ContainsKey("variables") ? figureProps["variables"].ToString() : string.Empty;
            definitionVariables += "|instanceID:String|initiatorID:String";

            builder.StartTable();

            string[] variableArr = definitionVariables.Split('|');
            // Each item gives one row: the part before ':' in a 150-wide cell and the part after
            // it in a 75-wide cell. When the start figure has no variables, the string begins with
            // '|', and the resulting empty first item is skipped by the whitespace check.
            foreach(string variableItem in variableArr)
            {
                if (!string.IsNullOrWhiteSpace(variableItem))
                {
                    builder.InsertCell();
                    builder.CellFormat.Width = 150;
                    builder.Write(variableItem.Split(':')[0]);

                    builder.InsertCell();
                    builder.CellFormat.Width = 75;
                    builder.Write(variableItem.Split(':')[1]);

                    builder.EndRow();
                }
            }
            builder.EndTable();            
            builder.InsertHtml("<h2>Steps:</h2>");
            builder.StartTable();

            // Steps come out in the SortedList's key order. Each step is one borderless 610-wide
            // cell holding an optional 40×40 icon, the figure name and a nested table of its
            // properties.
            foreach (KeyValuePair<string, clsFigure> oObj in oFigures)
            {
                clsFigure oFigure = oObj.Value;
                Hashtable oFigureProps = oFigure.getProperties();

                builder.InsertCell();
                builder.CellFormat.Width = 610;
                builder.CellFormat.Borders.LineWidth = 0;

                // Icons are found by figure type under imageFilesPath\images, with a backslash
                // separator. A type with no matching .png gets no icon.
                string imageFilePath = string.Format(@"{0}\images\{1}.png",imageFilesPath, oFigure.type);
                if (File.Exists(imageFilePath))
                {
                    builder.InsertImage(imageFilePath, 40, 40);
                }

                builder.Write(oFigure.name);                

                // This table is started inside the current outer cell, so it is nested there. Its
                // 150 and 360 columns fit within the 610 width.
                builder.StartTable();
                foreach (DictionaryEntry dictionaryEntry in oFigureProps)
                {
                    builder.InsertCell();
                    builder.CellFormat.Width = 150;
                    builder.Write(dictionaryEntry.Key.ToString());
                    builder.InsertCell();
                    builder.CellFormat.Width = 360;
                    builder.Write(dictionaryEntry.Value.ToString());
                    builder.EndRow();
                }
                builder.EndTable();
                builder.Write(Environment.NewLine);
                // Closes the outer row only after the nested table has ended. That keeps each
                // figure's property table inside its own cell.
                builder.EndRow();
            }
            builder.EndTable();

            //Items from embed designer
            if (System.IO.Directory.Exists(cropImgFolderPath)) {
                // Every file in the folder is inserted at full size after the steps table, in the
                // order GetFiles returns.
                string[] cropImages = System.IO.Directory.GetFiles(cropImgFolderPath);
                foreach (string cropImage in cropImages)
                {
                    builder.InsertImage(cropImage);
                }
            }

            doc.Save(result, SaveFormat.Pdf);
            // The stream is rewound so the caller reads the PDF from its first byte.
            result.Position = 0;
            return result;
        }

        public clsUIModel getUIModel()
        {
            deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
            clsUIModel oDefModel = new clsUIModel(oDesign.getConfig());
            Hashtable oProcessProps = getProperties("DEFXML");
            // A null result tells callers the definition has no XML yet. GenerateReport depends on
            // this to print its placeholder message.
            if (oProcessProps["DEFXML"].ToString().Length == 0)
            {
                oDefModel = null;
            }
            else
            {
                oDefModel.loadModelXML(oProcessProps["DEFXML"].ToString());
            }
            return oDefModel;
        }

        public bool generateModelGraphic(bool showExecution, ref string imageFileOutputPath, string imageFilesPath,
            ref string imageMap, System.Drawing.Font oLabelFont, Color oLabelColor, System.Drawing.Font oReturnFont, Color oReturnColor,
            Color oExecLineColor, Color oCompleteBoxColor, Color oWaitBoxColor, Color oErrorBoxColor, bool showNonExecutedPath)
        {            
            // Every generateModelGraphic overload reads DEFXML again and loads it into a new
            // model. No model is cached between calls.
            Hashtable oProcessProps = getProperties("DEFXML");
            deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = oDesign.getConfig();
            clsUIModel oDefModel = new clsUIModel(oConfig);
            oDefModel.loadModelXML(oProcessProps["DEFXML"].ToString());

            bool rootModelGenerated = oDefModel.generateModelGraphic(showExecution, ref imageFileOutputPath, imageFilesPath,
                ref imageMap, oLabelFont, oLabelColor, oReturnFont, oReturnColor, oExecLineColor, oCompleteBoxColor,
                oWaitBoxColor, oErrorBoxColor, showNonExecutedPath);

            return rootModelGenerated;
        }
        public Hashtable getProperties(params string[] propertyNames)
        {
            // Selects only the named columns of this definition's row. Any error message is
            // written into m_sError through the ref argument.
            return modGlobal.getProperties(m_connectString, m_defID, "defID", "deDefinitions", ref m_sError, propertyNames);
        }
        public Hashtable getProperties()
        {
            return modGlobal.getProperties(m_connectString, m_defID, "defID", "deDefinitions", ref m_sError);
        }
        public string defID
        {
            get { return m_defID; }
        }
        public Hashtable getStartVariables()
        {
            Hashtable oProps = getProperties("DEFXML");
            string xmlDef = oProps["DEFXML"].ToString();            

            // Parses the start variables from the current DEFXML. It does not use a loaded model.
            Hashtable startVariables = modGlobal.getStartupVariables(xmlDef);
            return startVariables;
        }
        public bool updateDefinition(string defXML)
        {
            clsDataAccess oDataAccess = null;
            try{                
                oDataAccess = new clsDataAccess(m_connectString, true);
                // The connection is closed on both the success and the exception path. On an
                // exception the message and stack trace are kept together in m_sError.
                bool lSuccess = modGlobal.updateDefinitionXML(oDataAccess, defXML, "defXML", m_userID, "defID", m_defID, "deDefinitions", ref m_sError);
                oDataAccess.Disconnect();
                return lSuccess;
            }catch(Exception ex){
                if (oDataAccess != null) oDataAccess.Disconnect();
                m_sError = ex.Message + " " + ex.StackTrace;
                return false;
            }
        }
        public deDefinition copyDefinition(string defName)
        {
            // An empty ID makes the two-argument overload generate a GUID.
            return copyDefinition(defName, "");
        }
        public deDefinition copyDefinition(string defName, string sNewDefID)
        {
            clsDataAccess oDataAccess = null;
            try{
                string sSQL;
                bool lSuccess;
                string sCreateDate;

                oDataAccess = new clsDataAccess(m_connectString, true);
                // The name check covers all definitions, not just this one. Any existing match
                // makes the method return null with "Definition name already exists".
                sSQL = String.Format("SELECT COUNT(defID) FROM deDefinitions WHERE defName LIKE '{0}'", sqlValue(defName));
                int nExists = int.Parse(oDataAccess.GetScalarValue(sSQL).ToString());
                m_sError = oDataAccess.lastError;
                if (nExists > 0)
                {
                    oDataAccess.Disconnect();
                    m_sError = "Definition name already exists";
                    return null;
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(sNewDefID))
                    {
                        sNewDefID = Guid.NewGuid().ToString();
                    }
                    sCreateDate = modGlobal.getDateForDB(m_connectString);
                    // The new row takes this definition's defXML and restarts at version 1, with
                    // this object's user as creator. defID here is this object's own property.
                    sSQL = String.Format("INSERT INTO deDefinitions(defID, defName, defXML, createdOn, createdBy, version, updatedOn) " +
                        "SELECT '{0}', '{1}', defXML, {2}, '{3}', 1, {4} from deDefinitions WHERE defID='{5}'",
                        sqlValue(sNewDefID), sqlValue(defName), sCreateDate, sqlValue(m_userID), sCreateDate, sqlValue(defID));

                    lSuccess = oDataAccess.NonQuery(sSQL);
                    oDataAccess.Disconnect();

                    if (lSuccess == true){                        
                        deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
                        // On success the copy is loaded afresh through deDesign. The caller gets a
                        // separate deDefinition for the new ID.
                        deDefinition oDef = oDesign.getDefinition(sNewDefID);
                        return oDef;
                    }
                }
                // Reached only when the insert failed. The error text is read from the data access
                // object after it has disconnected.
                m_sError = oDataAccess.lastError;

                return null;
            }catch(Exception ex){
                if (oDataAccess != null) oDataAccess.Disconnect();
                m_sError = ex.Message + " " + ex.StackTrace;
                return null;
            }
        }

        public List<String> generateAllPossiblePaths(){
            Hashtable oProcessProps = getProperties("DEFXML");
            deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = oDesign.getConfig();
            clsUIModel oDefModel = new clsUIModel(oConfig);
            oDefModel.loadModelXML(oProcessProps["DEFXML"].ToString());
            // The config and model are rebuilt from the stored XML first, then the model's path
            // list is returned as it is.
            List<String> allPathList = oDefModel.generateAllPossiblePaths();
            return allPathList;
        }
        public bool generateModelGraphic(ref string imageFileOutputPath, string imageFilesPath, System.Drawing.Font oLabelFont, Color oLabelColor, System.Drawing.Font oReturnFont, Color oReturnColor)
        {
            Hashtable oProcessProps = getProperties("DEFXML");
            deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = oDesign.getConfig();
            clsUIModel oDefModel = new clsUIModel(oConfig);
            oDefModel.loadModelXML(oProcessProps["DEFXML"].ToString());
            string imageMap = "";
            // A fixed set of colours is used: LimeGreen for the execution line and completed
            // boxes, Aqua for waiting and Red for errors. The image map built by the model is
            // discarded.
            bool success = oDefModel.generateModelGraphic(false, ref imageFileOutputPath, imageFilesPath, ref imageMap, oLabelFont, oLabelColor, oReturnFont, oReturnColor, Color.LimeGreen, Color.LimeGreen, Color.Aqua, Color.Red, true);
            return success;
        }
        public bool generateModelGraphic(ref string imageFileOutputPath, string imageFilesPath)
        {
            Hashtable oProcessProps = getProperties("DEFXML");
            deDesign oDesign = new deDesign(m_connectString, m_externalUserID);
            clsConfig oConfig = oDesign.getConfig();
            clsUIModel oDefModel = new clsUIModel(oConfig);
            oDefModel.loadModelXML(oProcessProps["DEFXML"].ToString());
            bool rootModelGenerated = oDefModel.generateModelGraphic(false, ref imageFileOutputPath, imageFilesPath);
            return rootModelGenerated;
        }
        public void removeAllInstances()
        {
            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);

            string sSQL = String.Format("SELECT instanceID FROM deInstances WHERE defID='{0}'", sqlValue(m_defID));
            // All instance IDs are read, and the connection closed, before any removal starts.
            // This means no connection stays open during the loop.
            DataTable oDT = oDataAccess.GetDataTable(sSQL);
            oDataAccess.Disconnect();

            deRuntime oRuntime = new deRuntime(m_connectString, m_externalUserID);
            // Each instance is removed in turn through deRuntime, with no transaction in this
            // method. A failure partway through leaves the earlier removals in place.
            foreach (DataRow oRow in oDT.Rows)
            {
                oRuntime.removeInstance(oRow[0].ToString());
            }
        }
        public deInstance createInstance(string instanceName, string sInstanceID)
        {
            // A name that is blank after trimming is replaced by the definition's DEFNAME.
            instanceName = instanceName.Trim();
            if (string.IsNullOrWhiteSpace(instanceName))
            {
                Hashtable oProps = getProperties();
                instanceName = oProps["DEFNAME"].ToString();
            }

            if (string.IsNullOrWhiteSpace(sInstanceID))
            {
                sInstanceID = Guid.NewGuid().ToString();
            }

            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);
            string sCreateDate;            

            try
            {
                sCreateDate = modGlobal.getDateForDB(m_connectString);
                // instanceXML is copied from the definition's current defXML when the row is
                // created, so later edits to the definition do not change this instance.
                // Placeholder {2} fills both the defID column and the WHERE clause, and every new
                // instance starts as NotStarted.
                bool lSuccess = oDataAccess.NonQuery(
                    String.Format("INSERT INTO deInstances (instanceID, instanceName, defID, instanceXML, createdOn, createdBy, updatedOn, status) " +
                    "SELECT '{0}','{1}','{2}', defXML, {3}, '{4}', {5}, '{6}' FROM deDefinitions WHERE defID='{2}'",
                        sqlValue(sInstanceID), sqlValue(instanceName), sqlValue(m_defID), sCreateDate, sqlValue(m_userID), sCreateDate, "NotStarted")
                );

                oDataAccess.Disconnect();
                if (lSuccess == true)
                {
                    // The argument order differs from this class's constructor: the instance ID
                    // comes second, and the external user comes before the user.
                    deInstance oInstance = new deInstance(m_connectString, sInstanceID, m_externalUserID, m_userID);
                    return oInstance;
                }
                m_sError = oDataAccess.lastError;
                return null;
            }
            catch (Exception ex)
            {
                oDataAccess.Disconnect();
                m_sError = ex.Message + " " + ex.StackTrace;
                return null;
            }
        }
        public deInstance createInstance(string instanceName)
        {
            return this.createInstance(instanceName, "");
        }

        public bool updateProperties(Hashtable oProps)
        {
            // A caller's updatedOn, in any case, is kept; otherwise the current date is set.
            if(!oProps.Keys.Cast<object>().Any(k => k.ToString().ToUpper() == "UPDATEDON")){
                // The caller's Hashtable itself gains this entry, so the date is also visible to
                // the caller after the call returns.
                oProps["updatedOn"] = modGlobal.getDateForDB(m_oConnType);
            }

            bool lSuccess = modGlobal.updateProperties(m_connectString, m_defID, "defID", "deDefinitions", oProps, ref m_sError);
            return lSuccess;
        }

        public System.Xml.XmlDocument toXML()
        {
            // The full property set of this definition is passed to getXML under the root name
            // deDefinition.
            return modGlobal.getXML("deDefinition", this.getProperties());
        }
        public string errorMsg{
            get { return m_sError; }
        }
    }
}
