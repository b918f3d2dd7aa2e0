using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Text;
using System.Xml;
using welraLia.deDataAccess;
using welraLia.taldaRo;
using System.Reflection;

namespace welraLia.valtaLio
{
    /// <summary>
    /// Design-time entry point for the workflow engine. Each method opens its own data access
    /// object and disconnects it before returning. Failures are reported through errorMsg rather
    /// than thrown, except where noted.
    /// </summary>
    public class deDesign
    {
        private connectionType m_oConnType;
        string m_connectString = "";
        string m_sError = "";
        string m_userID = "";
        string m_externalUserID = "";

        /// <summary>
        /// The external user is registered on construction, so m_userID is filled before any
        /// definition is created or loaded through this instance.
        /// </summary>
        public deDesign(string databaseConnectString, string externalUserID)
        {
            m_connectString = databaseConnectString;  
            m_externalUserID = externalUserID;
            // The connection type is resolved once here. getDefUsingName and createDefinition rely
            // on it to choose SQL Server, Oracle or MySQL syntax.
            m_oConnType = modGlobal.getConnectionType(m_connectString);

            // m_userID is passed by ref so that it receives the workflow user id, whether the user
            // already existed or was just created.
            modGlobal.createUserIfNotExist(databaseConnectString, externalUserID, ref m_userID, ref m_sError);
        }
        /// <summary>
        /// Deletes the cached settings file so the next getConfigurationXML call rebuilds it from
        /// the database. Every method that changes steps, data types or categories calls this.
        /// Without it, readers keep the stale XML for up to an hour.
        /// </summary>
        public static void clearSettingsCache()
        {
            string sAssemblyFolder = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            // The cache lives in the parent of the assembly folder, not beside the assembly. This
            // path must stay identical to the one built in getConfigurationXML, or clearing and
            // reading would touch different files.
            sAssemblyFolder = (new DirectoryInfo(sAssemblyFolder)).Parent.FullName;
            string sPath = Path.Combine(sAssemblyFolder, "welraLiaSettings.xml");
            if (File.Exists(sPath))
            {
                File.Delete(sPath);
            }
        }

        public string getWorkflowUserID()
        {
            return m_userID;
        }
        /// <summary>
        /// This method compares the configuration setting in the database to the reference setting passes in.
        /// The method will return a the 'out' parameters the differences if any.
        /// </summary>
        /// <param name="sReferenceSettings">The reference configuration setting to comare</param>
        /// <param name="oDataTypeDiffs">The differences encountered when comparing the data types </param>
        /// <param name="oStepDiffs">The differences encountered when comparing the step defs </param>
        public void compareConfigurationSettings(string sReferenceSettings, ref DataTable oDataTypeDiffs, ref DataTable oStepDiffs)
        {
            // The reference settings must be well-formed XML, or LoadXml throws before any out
            // table is touched.
            XmlDocument oRefDocument = new XmlDocument();
            oRefDocument.LoadXml(sReferenceSettings);

            // The database side comes from the cached configuration, so it can lag the tables by
            // up to an hour unless the cache was cleared.
            XmlDocument oDBDoc = getConfigurationXML();

            //initialize out params
            oDataTypeDiffs.TableName = "dataTypeDiffs";
            // Columns are added unconditionally. The tables passed in must not already have these
            // columns, or Columns.Add throws a duplicate-name exception.
            oDataTypeDiffs.Columns.Add("DataType");
            oDataTypeDiffs.Columns.Add("Property");
            oDataTypeDiffs.Columns.Add("DBValue");
            oDataTypeDiffs.Columns.Add("NewValue");
            oDataTypeDiffs.Columns.Add("Comments");

            oStepDiffs.TableName = "stepDiffs";
            oStepDiffs.Columns.Add("Step");
            oStepDiffs.Columns.Add("Item");
            oStepDiffs.Columns.Add("Type");
            oStepDiffs.Columns.Add("DBValue");
            oStepDiffs.Columns.Add("NewValue");
            oStepDiffs.Columns.Add("Comments");

            // Only reference entries are walked. Data types, steps, properties and returns that
            // exist in the database but not in the reference are never reported.
            XmlNodeList oRefDataTypeNodes = oRefDocument.SelectNodes("//propertyTypes/propertyType");
            foreach (XmlElement oRefDataTypeNode in oRefDataTypeNodes)
            {
                // The name is placed inside a single-quoted XPath literal below. A name containing
                // an apostrophe makes the XPath expression invalid.
                string sRefDTName = oRefDataTypeNode.GetAttribute("name");
                XmlElement oDBDTNode = oDBDoc.SelectSingleNode(String.Format("//propertyTypes/propertyType[@name='{0}']",sRefDTName)) as XmlElement;
                if( oDBDTNode == null )
                {
                    oDataTypeDiffs.Rows.Add(new object[] { sRefDTName, "", "", "", "data type does not exist" });
                }
                else
                {
                    XmlAttributeCollection oRefAttrs = oRefDataTypeNode.Attributes;
                    // Every attribute of the reference data type is compared, including name
                    // itself, which always matches once the node has been found.
                    foreach (XmlAttribute oRefAttr in oRefAttrs)
                    {
                        string sRefDTPropName = oRefAttr.LocalName;
                        XmlAttribute oDBAttribute = oDBDTNode.Attributes[sRefDTPropName];
                        if (oDBAttribute == null)
                        {
                            oDataTypeDiffs.Rows.Add(new object[] { sRefDTName, sRefDTPropName, "", "", "data type property does not exist" });
                        }
                        else if (oRefAttr.Value != oDBAttribute.Value)
                        {
                            oDataTypeDiffs.Rows.Add(new object[] { sRefDTName, sRefDTPropName, oDBAttribute.Value, oRefAttr.Value, "data type property does not match" });
                        }
                    }
                }
            }

            // "//item" matches items at any depth, so steps under every category are compared.
            XmlNodeList oRefSteps = oRefDocument.SelectNodes("//item");
            foreach (XmlElement oRefStep in oRefSteps) 
            {
                string sRefStepName = oRefStep.GetAttribute("name");
                //find the step in the database
                XmlElement oDBStepNode = oDBDoc.SelectSingleNode(String.Format("//item[@name='{0}']", sRefStepName)) as XmlElement;
                if (oDBStepNode == null)
                {
                    oStepDiffs.Rows.Add(new object[] { sRefStepName,"", "step","", "", "step does not exist" });
                }
                else
                {
                    //check the properties collection
                    XmlNodeList oRefProperties = oRefStep.SelectNodes("./properties/property");
                    // Properties are matched by name only. A property whose data type differs from
                    // the database is not reported; its data type only appears in the comment text
                    // when the property is missing.
                    foreach (XmlElement oRefProperty in oRefProperties) 
                    {
                        string sRefPropName = oRefProperty.GetAttribute("name");
                        string sRefPropDataType = oRefProperty.GetAttribute("dataType");
                        
                        XmlElement oDBProperty = oDBStepNode.SelectSingleNode(String.Format("./properties/property[@name='{0}']", sRefPropName)) as XmlElement;
                        if (oDBProperty == null)
                        {
                            oStepDiffs.Rows.Add(new object[] { sRefStepName, sRefPropName, "input", "", "", "step property does not exist - " + sRefPropDataType });
                        }
                    }

                    //Check the returns collection
                    XmlNodeList oRefReturns = oRefStep.SelectNodes("./returns/return");
                    // Returns are matched on their value attribute only; labels are not compared.
                    foreach (XmlElement oRefReturn in oRefReturns) 
                    {
                        string sRefRetValue = oRefReturn.GetAttribute("value");

                        XmlElement oDBReturn = oDBStepNode.SelectSingleNode(String.Format("./returns/return[@value='{0}']", sRefRetValue)) as XmlElement;
                        if (oDBReturn == null)
                        {
                            oStepDiffs.Rows.Add(new object[] { sRefStepName, sRefRetValue, "return", "", "", "step return value does not exist" });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method compares the current database schema to the reference schema xml passed in.
        /// The result is an XML differences document returned.
        /// </summary>
        /// <param name="sReferenceSchemaXML">The reference database schema xml</param>
        /// <returns>An aggregated differences xml document</returns>
        public XmlDocument compareDBTableSchema(string sReferenceSchemaXML)
        {
            // The reference schema is expected in the shape produced by getDBSchema: a root whose
            // children are table elements, each holding column rows with a ColumnName child.
            XmlDocument oRefSchemaXML = new XmlDocument();
            oRefSchemaXML.LoadXml(sReferenceSchemaXML);

            // This document starts empty. It is only filled at the end with the serialised diff
            // table and returned.
            XmlDocument oDBSchemaXML = new XmlDocument();

            // Reads the live schema of every table. Each table costs one connection and one query,
            // so this can be slow on large databases.
            XmlDocument oSchemaXML = getDBSchema();

            DataTable oDBDiffs = new DataTable();
            oDBDiffs.TableName = "compareDB";
            oDBDiffs.Columns.Add("Table");
            oDBDiffs.Columns.Add("Column");
            oDBDiffs.Columns.Add("PropertyName");
            oDBDiffs.Columns.Add("DBValue");
            oDBDiffs.Columns.Add("NewValue");
            oDBDiffs.Columns.Add("Comments");
            XmlNodeList lTables = oRefSchemaXML.DocumentElement.ChildNodes;
            foreach (XmlElement oTable in lTables) 
            {
                string sTableName = oTable.LocalName;
                // Tables are located by element name, so a table name must be a valid XML element
                // name here, as it already was when getTableSchema created it.
                XmlElement oDBTable = oSchemaXML.SelectSingleNode(String.Format("//{0}",sTableName)) as XmlElement;
                if (oDBTable == null)
                {
                    oDBDiffs.Rows.Add(new object[] { sTableName, "", "", "", "", "Table does not exist" });
                }
                else
                {
                    XmlNodeList lColumns = oTable.ChildNodes;
                    foreach (XmlElement oRefCol in lColumns)
                    {
                        // A reference column without a ColumnName child throws a
                        // NullReferenceException here.
                        string sColName = oRefCol.SelectSingleNode("./ColumnName").InnerText;
                        // Searches every row of the database table for a ColumnName element whose
                        // text equals the reference name. The comparison is exact, including case.
                        XmlElement oDBCol = oSchemaXML.SelectSingleNode(String.Format("//{0}/*/ColumnName[.='{1}']", sTableName, sColName)) as XmlElement;
                        if (oDBCol == null)
                        {
                            string sColType = getColumnNameDataType(oRefCol);
                            oDBDiffs.Rows.Add(new object[] { sTableName, sColName, "", "", "", "Column does not exists - " + sColType });
                        }
                        else
                        {
                            // The parent of the matched ColumnName is that column's schema row.
                            // Its sibling elements hold the properties compared below.
                            XmlElement oDBColRow = oDBCol.ParentNode as XmlElement;
                            XmlNodeList oColProps = oRefCol.ChildNodes;
                            // Every child of the reference column is compared, ColumnName
                            // included. Property values are compared as raw text.
                            foreach (XmlElement oColProp in oColProps)
                            {
                                string sPropertyName = oColProp.LocalName;
                                XmlElement oDBPropNode = oDBColRow.SelectSingleNode(String.Format("./{0}", sPropertyName)) as XmlElement;
                                if (oDBPropNode == null)
                                {
                                    oDBDiffs.Rows.Add(new object[] { sTableName, sColName, sPropertyName, "", "", String.Format("Column property {0} does not exist", sPropertyName) });
                                }
                                else if (oColProp.InnerText != oDBPropNode.InnerText)
                                {
                                    oDBDiffs.Rows.Add(new object[] { sTableName, sColName, sPropertyName, oDBPropNode.InnerText, oColProp.InnerText, "Column property value mismatch" });
                                }
                            }

                        }
                    }
                }
            }

            // WriteXml emits a DataSet-style document named after the table, "compareDB", with one
            // element per diff row. With no differences, the result has only the root element.
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            {
                oDBDiffs.WriteXml(sw);
                oDBSchemaXML.LoadXml(sb.ToString());
                return oDBSchemaXML;
            }
        }

        /// <summary>
        /// Turns a reference column's schema into a readable SQL-style type for the "does not
        /// exist" message. For example, System.String with ColumnSize 50 gives "nvarchar(50)".
        /// "System.Int32, mscorlib, ..." with size 4 gives "System.Int32(4)", keeping only the part
        /// before the first comma. Both DataType and ColumnSize children are required, or this
        /// throws.
        /// </summary>
        private string getColumnNameDataType(XmlElement oCol)
        {
            string sDataType = oCol.SelectSingleNode("./DataType").InnerText;
            string sDataSize = oCol.SelectSingleNode("./ColumnSize").InnerText;

            // StartsWith is used because DataType may carry an assembly-qualified suffix after the
            // type name.
            if (sDataType.StartsWith("System.Guid"))
            {
                return "uniqueidentifier";
            }
            else if (sDataType.StartsWith("System.String"))
            {
                return String.Format("nvarchar({0})",sDataSize);
            }
            else
            {
                string[] sDataTypes = sDataType.Split(',');
                return String.Format("{0}({1})",sDataTypes[0],sDataSize);
            }
        }

        /// <summary>
        /// Builds one &lt;tables&gt; document holding the GetSchemaTable rows of every user table.
        /// </summary>
        public XmlDocument getDBSchema()
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml("<tables/>");
            // we have to loop through the opened data reader columns to get their datatype and
            // if it is something other than string, it should be saved to the xml document
            OleDbConnection oConnection = new OleDbConnection(m_connectString);
            oConnection.Open();
            // The fourth restriction, "TABLE", limits the list to base tables, leaving out views
            // and system tables.
            DataTable tables = oConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables , new object[] { null,null,null,"TABLE" });
            // The connection only serves to list tables. Each table is read on its own connection
            // inside getTableSchema.
            oConnection.Close();
            
            foreach (DataRow dr in tables.Rows)
            {
                XmlElement oTable = getTableSchema(dr["TABLE_NAME"].ToString());
                oDoc.DocumentElement.AppendChild(oDoc.ImportNode(oTable, true));
            }
            return oDoc;
        }

        /// <summary>
        /// Returns an element named after the table whose children are the schema rows, one per
        /// column, as serialised by DataTable.WriteXml.
        /// </summary>
        public XmlElement getTableSchema(string tableName)
        {
            OleDbConnection oConnection = new OleDbConnection(m_connectString);
            oConnection.Open();

            // The name is checked against the table list before it is placed in SQL text. An
            // unknown or empty name throws ArgumentException, after the connection is closed.
            if (!tableExists(oConnection, tableName))
            {
                oConnection.Close();
                throw new ArgumentException(String.Format("Table {0} does not exist", tableName), "tableName");
            }
            
            string sSQL = "";
            // Only one row is requested because only the reader's column schema is needed, not the
            // data. With a connection type other than SQL Server or Oracle, sSQL stays empty and
            // ExecuteReader fails.
            if( modGlobal.getConnectionType(m_connectString) == connectionType.SQL )
                sSQL = String.Format("SELECT Top 1 * FROM {0}", tableName);
            if (modGlobal.getConnectionType(m_connectString) == connectionType.ORACLE)
                sSQL = String.Format("SELECT * FROM {0} WHERE ROWNUM < 2", tableName);
            OleDbCommand oCmd = new OleDbCommand(sSQL, oConnection);
            OleDbDataReader oReader = oCmd.ExecuteReader();
            DataTable schema = oReader.GetSchemaTable();
            StringBuilder sb = new StringBuilder();
            StringWriter sw = new StringWriter(sb);
            // The schema DataTable is serialised and re-parsed so its rows can be moved under an
            // element named after the table.
            schema.WriteXml(sw);

            oConnection.Close();

            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(sb.ToString());
            // The document root is a generated wrapper, so only its inner rows are kept.
            string sResults = oDoc.DocumentElement.InnerXml;

            // Creating an element from the table name throws if the name is not a valid XML name.
            XmlElement oTable = oDoc.CreateElement(tableName);
            oTable.InnerXml = sResults;

            return oTable;
        }

        /// <summary>
        /// The match is case-insensitive, so the name check passes regardless of how the caller
        /// capitalises the table.
        /// </summary>
        private static bool tableExists(OleDbConnection oConnection, string tableName)
        {
            // Null or empty names are rejected without querying the schema.
            if (string.IsNullOrEmpty(tableName))
                return false;
            DataTable tables = oConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            foreach (DataRow dr in tables.Rows)
            {
                if (string.Equals(dr["TABLE_NAME"].ToString(), tableName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a return value within the database for a step. This is used as a mechansim to add step return values
        /// after a step implementation has been imported.
        /// </summary>
        /// <param name="stepID">The unique step id for the step</param>
        /// <param name="oRetNode">The XMLElement containing the return attributes to be added</param>
        /// <returns></returns>
        public bool addReturn(string stepID, XmlElement oRetNode)
        {
            // A missing attribute yields an empty string from GetAttribute, not null, so the
            // insert still runs with empty values.
            string sValue = oRetNode.GetAttribute("value");
            string sLabel = oRetNode.GetAttribute("label");

            // A new GUID is generated for every call. Calling this twice with the same value adds
            // a second return row for the step.
            string sSQL = String.Format("INSERT INTO deStepReturns(stepReturnID,stepID,stepReturnValue,stepReturnDescription) VALUES('{0}','{1}','{2}','{3}')",
                System.Guid.NewGuid().ToString(),
                sqlText(stepID),
                sqlText(sValue),
                sqlText(sLabel));

            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            bool bResult = oData.NonQuery(sSQL);
            oData.Disconnect();
            // The cache is cleared so the new return appears in the next configuration XML.
            deDesign.clearSettingsCache();

            return bResult;
        }

        /// <summary>
        /// Creates a property within the database for a step. This is used as a mechansim to add properties
        /// after a step implementation has been imported.
        /// </summary>
        /// <param name="stepID">the unique step ID for the step</param>
        /// <param name="oPropNode">The XMLElement containing the properties attributes to be added</param>
        /// <returns></returns>
        public bool addProperty(string stepID, XmlElement oPropNode)
        {
            string sName = oPropNode.GetAttribute("name");
            string sDatatype = oPropNode.GetAttribute("dataType");
            int iPropRequired = 0;
            // Only "true", in any letter case, marks the property as required; anything else,
            // including a missing attribute, stores 0.
            if ( oPropNode.GetAttribute("required").ToLower() == "true" )
                iPropRequired = 1;

            // getDataTypes is keyed by data type name, so the property's dataType attribute must
            // be a name, not an id.
            Hashtable oDataTypes = getDataTypes();
            if (!oDataTypes.ContainsKey(sDatatype))
            {
                // An unknown data type name inserts nothing and leaves errorMsg unchanged.
                return false;
            }
            string sDatatypeID = oDataTypes[sDatatype].ToString();

            string sSQL = String.Format("INSERT INTO deStepInputs(stepInputID,stepID,stepInputName,stepInputDescription,stepInputDataType,stepInputRequired,stepInputCategory) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}')",
                System.Guid.NewGuid().ToString(),
                sqlText(stepID),
                sqlText(sName),
                sqlText(oPropNode.GetAttribute("label")),
                sqlText(sDatatypeID),
                iPropRequired,
                "");

            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            oData.NonQuery(sSQL);
            oData.Disconnect();

            clearSettingsCache();
            return true;
        }

        /// <summary>
        /// Returns a Hashtable of the data type definitions.
        /// </summary>
        /// <returns>Hashtable of data type names, and their respective ID's</returns>
        public Hashtable getDataTypes()
        {
            // Maps data type name to id. This is the reverse of the id-to-name table built by
            // addPropertyTypesToConfig for the configuration.
            Hashtable oResult = new Hashtable();

            clsDataAccess oDataAccess = new clsDataAccess(m_connectString, true);
            DataTable oData = oDataAccess.GetDataTable("SELECT dataTypeID, dataTypeName FROM deStepDataTypes");

            foreach (DataRow oRow in oData.Rows)
            {
                // Column names are upper-case here because the data access layer is read with
                // upper-case column keys throughout. If two rows share a name, the last one read
                // wins.
                oResult[oRow["DATATYPENAME"].ToString()] = oRow["DATATYPEID"].ToString();
            }

            oDataAccess.Disconnect();

            return oResult;
        }
        /// <summary>
        /// This method imports a data type into the database.
        /// </summary>
        /// <param name="oPropXML">The xml document for the property type to import.</param>
        /// <returns>Returns true if the import was successful, returns false if the import fails.</returns>
        public bool importDataType(XmlDocument oPropXML)
        {
            // Only the first propertyType element in the document is imported. A document without
            // one throws a NullReferenceException.
            XmlElement oProp = (XmlElement)oPropXML.SelectSingleNode("//propertyType");
            string sName = oProp.GetAttribute("name");
            string sNamespace = oProp.GetAttribute("namespace");
            string sDLL = oProp.GetAttribute("DLL");

            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sSQLCount = String.Format("SELECT COUNT(dataTypeID) FROM deStepDataTypes WHERE dataTypeName='{0}'", sqlText(sName));
            // Names must be unique. An existing name returns false with the reason in errorMsg and
            // inserts nothing.
            int iDupes = int.Parse(oData.GetScalarValue(sSQLCount).ToString());
            if (iDupes > 0)
            {
                oData.Disconnect();
                m_sError = String.Format("{0} already exists", sName);
                return false;
            }

            sSQLCount = String.Format("INSERT INTO deStepDataTypes(dataTypeID, dataTypeName, dataTypeNamespace, dataTypeDLLPath) VALUES('{0}', '{1}', '{2}', '{3}')",
                System.Guid.NewGuid().ToString(), sqlText(sName), sqlText(sNamespace), sqlText(sDLL));

            bool bResults = oData.NonQuery(sSQLCount);
            m_sError = oData.lastError;
            // The cache is cleared even when the insert failed. This costs only a rebuild on the
            // next read.
            clearSettingsCache();

            oData.Disconnect();
            return bResults;
        }

        /// <summary>
        /// Returns the XML data of the data type configuration
        /// </summary>
        /// <param name="propertyTypeName"></param>
        /// <returns></returns>
        public string exportDataType(string propertyTypeName)
        {
            XmlDocument oXMLSettings = getConfigurationXML();

            // Reads from the cached configuration. An unknown name leaves oPropType null, and the
            // next line throws.
            XmlElement oPropType = (XmlElement)oXMLSettings.SelectSingleNode(string.Format("//propertyType[@name='{0}']", propertyTypeName));

            // The single type is wrapped in <propertyTypes>, the same element importDataType
            // searches with "//propertyType".
            string sXMLExport = String.Format("<propertyTypes>{0}</propertyTypes>", oPropType.OuterXml);
            return sXMLExport;
        }

        public string exportStep(string stepName)
        {
            // The name is lower-cased and matched against the lower-cased stored names, so letter
            // case does not matter. An unmatched name makes the return line throw.
            stepName = stepName.ToLower();
            XmlDocument oXMLSettings = getConfigurationXML();
            XmlElement oStep = (XmlElement)oXMLSettings.SelectSingleNode(String.Format("//item[translate(@name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='{0}']", stepName));

            return oStep.OuterXml;
        }
        /// <summary>
        /// Embeds a file as a base64 CDATA child named sNodeName, recording only the file name
        /// without its folder. A missing file adds nothing.
        /// </summary>
        private void addFileToXML(string sFilePath, string sNodeName, XmlElement oXmlElement)
        {
            FileInfo oFileInfo = new FileInfo(sFilePath);
            if (!oFileInfo.Exists)
                return;

            byte[] bFileContent = File.ReadAllBytes(sFilePath);
            string sFileBase64 = Convert.ToBase64String(bFileContent);

            XmlElement oImgElement = oXmlElement.OwnerDocument.CreateElement(sNodeName);
            oImgElement.SetAttribute("file", oFileInfo.Name);
            XmlCDataSection oData = oXmlElement.OwnerDocument.CreateCDataSection(sFileBase64);
            oImgElement.AppendChild(oData);

            oXmlElement.AppendChild(oImgElement);
        }
        /// <summary>
        /// Imports a step definition and its properties. Also imports the step implementation files.
        /// </summary>
        /// <param name="oPropXML">The xml document representing the step definition.</param>
        /// <returns></returns>
        public bool importStep(XmlDocument oPropXML, ref string sStepID)
        {
            // All properties, at any depth in the document, are checked before anything is
            // written. One unknown data type name aborts the whole import with no rows inserted.
            XmlNodeList oElements = oPropXML.SelectNodes("//property");
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sSQLCount;
            int iDupes;
            foreach (XmlElement oElement in oElements)
            {
                string sDataType = oElement.GetAttribute("dataType");
                sSQLCount = String.Format("SELECT COUNT(dataTypeID) FROM deStepDataTypes WHERE dataTypeName='{0}'", sqlText(sDataType));
                iDupes = int.Parse(oData.GetScalarValue(sSQLCount).ToString());
                if(iDupes == 0)
                {
                    oData.Disconnect();
                    m_sError = String.Format("{0} step data type not found",sDataType);
                    return false;
                }
            }

            // Imported steps always go into the "Engine" category. If that category is missing,
            // the scalar is null and the step cannot be imported.
            sSQLCount = "SELECT stepCategoryID FROM deStepCategories WHERE stepCategoryName='Engine'";
            Guid gEngineStepCatID = Guid.Parse( oData.GetScalarValue(sSQLCount).ToString());
            string sCategoryID = gEngineStepCatID.ToString();

            // Only the first item element is imported. Its name must be unique in deStepDefs.
            XmlElement oItemXML = (XmlElement)oPropXML.SelectSingleNode("//item");
            string sName = oItemXML.GetAttribute("name");
            //Make sure it doesn't already exists
            sSQLCount = String.Format("SELECT COUNT(stepID) FROM deStepDefs WHERE stepName='{0}'", sqlText(sName));
            iDupes = int.Parse(oData.GetScalarValue(sSQLCount).ToString());
            if (iDupes > 0)
            {
                oData.Disconnect();
                m_sError = String.Format("{0} step already exists", sName);
                return false;
            }

            // A caller-supplied id is kept. A blank one is replaced with a new GUID and handed
            // back through the ref parameter.
            if (string.IsNullOrWhiteSpace(sStepID))
                sStepID = System.Guid.NewGuid().ToString();


            String sSQL = String.Format("INSERT INTO deStepDefs (stepID,stepName,stepDescription,stepIndex,stepCategory,stepNamespace,stepDLLPath) VALUES('{0}','{1}','{2}',{3},'{4}','{5}','{6}')",
                sqlText(sStepID),
                sqlText(sName),
                sqlText(oItemXML.GetAttribute("label")),
                0,
                sCategoryID,
                sqlText(oItemXML.GetAttribute("namespace")),
                sqlText(oItemXML.GetAttribute("DLL")));

            // errorMsg is overwritten by each later insert; bResult stays false once any insert
            // has failed.
            bool bResult = oData.NonQuery(sSQL);
            m_sError = oData.lastError;
            // Input indexes start at 1 and follow document order. addPropertiesToConfig sorts by
            // this index, so the order of properties is kept in the configuration.
            int iIndex = 1;
            foreach (XmlElement oElement in oElements)
            {
                sSQL = String.Format("SELECT dataTypeID FROM deStepDataTypes WHERE dataTypeName='{0}'", sqlText(oElement.GetAttribute("dataType")));
                string sDataType = oData.GetScalarValue(sSQL).ToString();
                // Here only the exact lower-case "true" marks the property as required, unlike
                // addProperty, which ignores case.
                int iRequired = (oElement.GetAttribute("required") == "true" ? 1 : 0);

                sSQL = String.Format("INSERT INTO deStepInputs(stepInputID,stepID,stepInputName,stepInputDescription,stepInputDataType,stepInputRequired,stepInputCategory, stepInputIndex) VALUES('{0}','{1}','{2}','{3}','{4}','{5}','{6}',{7})",
                    System.Guid.NewGuid().ToString(),
                    sqlText(sStepID),
                    sqlText(oElement.GetAttribute("name")),
                    sqlText(oElement.GetAttribute("label")),
                    sqlText(sDataType),
                    iRequired,
                    "",
                    iIndex);
                bResult = oData.NonQuery(sSQL) && bResult;
                m_sError = oData.lastError;
                iIndex++;
            }

            // Returns are taken from anywhere in the document, not only from under the imported
            // item.
            XmlNodeList oReturnValues = oPropXML.SelectNodes("//return");
            foreach (XmlElement oReturnValue in oReturnValues)
            {
                sSQL = String.Format("INSERT INTO deStepReturns(stepReturnID,stepID,stepReturnValue,stepReturnDescription) VALUES('{0}','{1}','{2}','{3}')",
                    System.Guid.NewGuid().ToString(),
                    sqlText(sStepID),
                    sqlText(oReturnValue.GetAttribute("value")),
                    sqlText(oReturnValue.GetAttribute("label")));
                bResult = oData.NonQuery(sSQL) && bResult;
                m_sError = oData.lastError;
            }
            // Clearing the cache after all rows are written makes the new step visible on the next
            // configuration read.
            deDesign.clearSettingsCache();
            oData.Disconnect();
            return bResult;
        }

        /// <summary>
        /// This method gets a taldaRo user store of all of the users in the database.
        /// </summary>
        /// <returns>Returns a hashtable of deUser objects</returns>
        public Hashtable getUsers()
        {
            Hashtable oUsers = new Hashtable();
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            // Users are loaded in full-name order, but a Hashtable does not keep that order when
            // enumerated.
            DataTable oUsersData = oData.GetDataTable("SELECT deUserID FROM deUsers ORDER BY deExternalUserFullName");
            m_sError = oData.lastError;

            string sUserID;
            foreach (DataRow oRow in oUsersData.Rows)
            {
                sUserID = oRow["DEUSERID"].ToString();
                // Each deUser is built with its own id. Whatever loading it does happens once per
                // user.
                oUsers[sUserID] = new deUser(m_connectString, sUserID);
            }
            oData.Disconnect();
            return oUsers;
        }

        /// <summary>
        /// Returns the number of users that live within the workflow database.
        /// </summary>
        /// <returns></returns>
        public int getUserCount()
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            // The count is parsed from the scalar's text, so a failed query that returns null
            // throws here.
            int iCount = int.Parse(oData.GetScalarValue("SELECT COUNT(deUserID) FROM deUsers").ToString());
            m_sError = oData.lastError;
            oData.Disconnect();
            return iCount;
        }


        /// <summary>
        /// Returns a users deUserID from the external user ID
        /// </summary>
        /// <param name="externalUserIdentification"></param>
        /// <returns></returns>
        public string getUserIDFromExternalUserID(string externalUserIdentification)
        {
            // Returns an empty string when no user has that external name.
            string sUserID = "";
            
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            DataTable oRes = oData.GetDataTable(String.Format("SELECT deUserID FROM deUsers WHERE deExternalUserName='{0}'", sqlText(externalUserIdentification)));
            m_sError = oData.lastError;
            if (oRes != null && oRes.Rows.Count > 0)
            {
                sUserID = oRes.Rows[0]["DEUSERID"].ToString();
            }
            oData.Disconnect();

            return sUserID;
        }

        /// <summary>
        /// Returns the workflow deUser object from the external user name.
        /// </summary>
        /// <param name="externalUserName">External user name</param>
        /// <returns></returns>
        public deUser getUserUsingExternalUserName(string externalUserName)
        {
            // An unknown external name yields a deUser constructed with an empty id.
            string sUserID = getUserIDFromExternalUserID(externalUserName);
            return new deUser(m_connectString, sUserID);
        }

        /// <summary>
        /// This static method will create a new workflow engine user.
        /// </summary>
        /// <param name="connectString">Database connect string</param>
        /// <param name="externalUserIdentification">External user identifier</param>
        /// <param name="externalUserFullname">External fullname of user</param>
        /// <param name="externalUserEmail">Email of external user</param>
        /// <param name="deAdmin">whether the user should be considered an administrator of decison engine</param>
        /// <param name="deUserID">This is used as an 'out' parameter. Returns the unique identifier of user within decison engine</param>
        /// <param name="sError">This used an 'out' parameter. Returns a string with and errors in case of failure.</param>
        /// <returns></returns>
        public static bool createUser(string connectString, string externalUserIdentification,
            string externalUserFullname, string externalUserEmail, bool deAdmin, ref string deUserID, ref string sError)
        {
            clsDataAccess oData = new clsDataAccess(connectString, true);
            // External user names must be unique. An existing one returns false with a message,
            // and no row is written.
            int iCount = int.Parse(oData.GetScalarValue(String.Format("SELECT count(deUserID) FROM deUsers WHERE deExternalUserName='{0}'", sqlText(externalUserIdentification))).ToString());
            sError = oData.lastError;
            if (iCount > 0)
            {
                sError = "External user:" + externalUserIdentification + " already exists in the User table";
                oData.Disconnect();
                return false;
            }

            //Make sure that it has a user id.......
            if (string.IsNullOrWhiteSpace(deUserID))
            {
                deUserID = System.Guid.NewGuid().ToString();
            }
            bool bResult = true;
            string sAdmin = "0";
            if (deAdmin)
                sAdmin = "1";

            // The full name is escaped here, instead of through sqlText. It must not be escaped a
            // second time in the statement below.
            externalUserFullname = externalUserFullname.Replace("'", "''");
            try
            {
                bResult = oData.NonQuery(String.Format("INSERT INTO deUsers(deUserID, deExternalUserName, deExternalUserFullName, deEmail, deAdmin) VALUES('{0}','{1}', '{2}', '{3}', {4})", sqlText(deUserID), sqlText(externalUserIdentification), externalUserFullname, sqlText(externalUserEmail), sAdmin));
            }
            catch (Exception err)
            {
                // On an exception, Disconnect is called both here and again after the block.
                bResult = false;
                sError = err.Message;
                oData.Disconnect();
            }
            oData.Disconnect();

            return bResult;

        }

        /// <summary>
        /// This method allows you to create a user in the workflow engine for a specific external user account identifier.
        /// If the user already exists in the workflow engine database nothing is added.
        /// </summary>
        /// <param name="externalUserIdentification">Unique identifier for the external user OR if we are using the decision engines role structure, this would be the deRole identifier.</param>
        /// <param name="externalUserFullname">The external users full name</param>
        /// <param name="externalUserEmail">The external users email</param>
        /// <param name="deAdmin">true/false if the user is an administrator</param>
        /// <param name="deUserID">OUT param - returns the deUserID of the user</param>
        /// <returns></returns>
        public bool createUser(string externalUserIdentification, string externalUserFullname,
            string externalUserEmail, bool deAdmin, ref string deUserID)
        {
            // The error is reset first, so errorMsg reflects only this call.
            m_sError = "";
            bool result = createUser(m_connectString, externalUserIdentification, externalUserFullname,
                externalUserEmail, deAdmin, ref deUserID, ref m_sError);

            return result;
        }

        /// <summary>
        /// Gets the TaldaRo.clsConfig object from the settings XML that contains the 
        /// workflow configuration for steps.
        /// </summary>
        /// <returns>welraLia.taldaRo.clsConfig object</returns>
        public clsConfig getConfig()
        {
            // The config is built from the same cached XML, so it can be up to an hour behind the
            // database unless the cache was cleared.
            return new clsConfig( getConfigurationXML(), m_connectString);

        }
        /// <summary>
        /// Gets the XmlDocument object from the settings XML that contains the 
        /// workflow configuration for steps.
        /// </summary>
        /// <returns>Returns the workflow configuration object</returns>
        public XmlDocument getConfigurationXML()
        {
            //Build the settings
            XmlDocument oDoc = new XmlDocument();
            string sAssemblyFolder = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            sAssemblyFolder = (new DirectoryInfo(sAssemblyFolder)).Parent.FullName;
            string sPath = Path.Combine(sAssemblyFolder, "welraLiaSettings.xml");
            if (File.Exists(sPath))
            {
                FileInfo oInfo = new FileInfo(sPath);
                // The age is measured against LastWriteTime in local time, so the file expires one
                // hour after it was last saved.
                if ((System.DateTime.Now - oInfo.LastWriteTime).TotalHours > 1)
                {
                    oInfo.Delete();
                }
                else
                {
                    oDoc.Load(sPath);
                    return oDoc;
                }
            }
            oDoc.LoadXml("<reveConfig><propertyTypes></propertyTypes></reveConfig>");
            XmlElement oRoot = (XmlElement)oDoc.SelectSingleNode("//reveConfig");
            XmlElement oPropertyTypes = (XmlElement)oDoc.SelectSingleNode("//reveConfig/propertyTypes");

            Hashtable oDataTypes = new Hashtable();
            // Data types must be loaded first. They fill the id-to-name table that
            // addStepsToConfig uses to resolve each property's dataType.
            addPropertyTypesToConfig(oPropertyTypes, ref oDataTypes);
            // Categories must exist before steps are added, because each step is attached under
            // the category element whose id matches its stepCategory.
            addCategoriesToConfig(oRoot);
            addStepsToConfig(oDoc, oDataTypes);

            // Saving requires write access to the parent of the assembly folder.
            oDoc.Save(sPath);

            return oDoc;
        }

        /// <summary>
        /// Same build as getConfigurationXML, but it neither reads nor writes the cache file, so
        /// the result always reflects the database at call time.
        /// </summary>
        public XmlDocument buildAndGetConfigXML()
        {
            //Build the settings
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml("<reveConfig><propertyTypes></propertyTypes></reveConfig>");
            XmlElement oRoot = (XmlElement)oDoc.SelectSingleNode("//reveConfig");
            XmlElement oPropertyTypes = (XmlElement)oDoc.SelectSingleNode("//reveConfig/propertyTypes");

            Hashtable oDataTypes = new Hashtable();
            addPropertyTypesToConfig(oPropertyTypes, ref oDataTypes);
            addCategoriesToConfig(oRoot);
            addStepsToConfig(oDoc, oDataTypes);

            return oDoc;
        }
        /// <summary>
        /// Adds the steps to the configuration document.
        /// </summary>
        /// <param name="oXMLDoc">The root workflow configuation xml document</param>
        /// <param name="oDataTypes">Hashtable of data types for the steps</param>
        private void addStepsToConfig(XmlDocument oXMLDoc, Hashtable oDataTypes)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            DataTable oSteps = oData.GetDataTable("SELECT * FROM deStepDefs"); 
            foreach (DataRow oRow in oSteps.Rows)
            {
                string sCategoryID = oRow["STEPCATEGORY"].ToString();
                // A step whose category id matches no category element is left out of the
                // configuration entirely.
                XmlElement oCategory = (XmlElement)oXMLDoc.SelectSingleNode(String.Format("//category[@id='{0}']", sCategoryID));
                if (oCategory != null)
                {
                    XmlElement oStep = oXMLDoc.CreateElement("item");
                    oCategory.AppendChild(oStep);
                    // The empty properties and returns containers are created first so the helpers
                    // below can append into them.
                    oStep.InnerXml = "<properties/><returns/>";
                    
                    string sStepID = oRow["STEPID"].ToString();
                    oStep.SetAttribute("id", sStepID);
                    oStep.SetAttribute("name", oRow["STEPNAME"].ToString());
                    oStep.SetAttribute("label", oRow["STEPDESCRIPTION"].ToString());
                    oStep.SetAttribute("namespace", oRow["STEPNAMESPACE"].ToString());
                    oStep.SetAttribute("DLL", oRow["STEPDLLPATH"].ToString());

                    XmlElement oProps = (XmlElement)oStep.SelectSingleNode("./properties");
                    XmlElement oReturns = (XmlElement)oStep.SelectSingleNode("./returns");

                    addPropertiesToConfig(sStepID, oProps, oDataTypes);
                    addReturnsToConfig(sStepID, oReturns);
                }

            }
            oData.Disconnect();

        }

        /// <summary>
        /// Adds a return node to step definition for the config XML
        /// </summary>
        /// <param name="stepID">unique id for step</param>
        /// <param name="oReturnsNode">return node to add return values</param>
        private void addReturnsToConfig(string stepID,XmlElement oReturnsNode)
        {
            // returns
            //<item name="eye" source="stepSetValueFromProperty" variable="stepResult" map="binary" parameters="$eyecolor$=$Process.eyecolor$" dataType="binaryMap">
            //        <properties>
            //          <property name="eyecolor" label="choose your eye color" dataType="select" options="blue|brown" />
            //        </properties>
            //        <returns>
            //          <return value="true" label="select is blue" />
            //          <return value="false" label="select is brown" />
            //        </returns>
            //      </item>

            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            // One query per step, each on its own connection.
            DataTable oProps = oData.GetDataTable(String.Format("SELECT * FROM deStepReturns WHERE stepID='{0}'",sqlText(stepID)));
            foreach (DataRow oRow in oProps.Rows)
            {
                XmlElement oRet = oReturnsNode.OwnerDocument.CreateElement("return");
                oReturnsNode.AppendChild(oRet);
                oRet.SetAttribute("value", oRow["STEPRETURNVALUE"].ToString());
                oRet.SetAttribute("label", oRow["STEPRETURNDESCRIPTION"].ToString().Trim());
            }
            oData.Disconnect();
        }

        /// <summary>
        /// Adds property(s) for a step definition to the configuration XML
        /// </summary>
        /// <param name="stepID">Unique id for the step</param>
        /// <param name="oPropsNode">Properties node</param>
        /// <param name="oDataTypes">Hashtable of data types representing the options to the properties</param>
        private void addPropertiesToConfig(string stepID, XmlElement oPropsNode, Hashtable oDataTypes)
        {
            //<properties>
            //  <property name="eyecolor" label="choose your eye color" dataType="select" options="blue|brown" />
            //</properties>
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            // Properties are ordered by stepInputIndex, the order given at import time.
            DataTable oProps = oData.GetDataTable(String.Format("SELECT * FROM deStepInputs WHERE stepID='{0}' ORDER BY stepInputIndex", sqlText(stepID)));
            foreach (DataRow oRow in oProps.Rows)
            {
                XmlElement oProp = oPropsNode.OwnerDocument.CreateElement("property");
                oPropsNode.AppendChild(oProp);
                oProp.SetAttribute("name", oRow["STEPINPUTNAME"].ToString());
                oProp.SetAttribute("label", oRow["STEPINPUTDESCRIPTION"].ToString());
                oProp.SetAttribute("category", oRow["STEPINPUTCATEGORY"].ToString());
                string sDataType = oRow["STEPINPUTDATATYPE"].ToString();
                // Both the raw data type id and the resolved name are written. dataType stays
                // empty when the id is not in oDataTypes.
                oProp.SetAttribute("dataTypeID", sDataType);
                oProp.SetAttribute("dataType", "");
                if (oDataTypes.ContainsKey(sDataType))
                {
                    oProp.SetAttribute("dataType", oDataTypes[sDataType].ToString());
                }
                // The required flag is written as the lower-cased text of the stored value.
                string sRequired = oRow["STEPINPUTREQUIRED"].ToString().ToLower();
                oProp.SetAttribute("required", sRequired);
            }
            
            oData.Disconnect();

        }

        /// <summary>
        /// Builds the step categories for the configuration XML..
        /// </summary>
        /// <param name="oRoot">The reveConfig parent node</param>
        private void addCategoriesToConfig(XmlElement oRoot)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            DataTable oCategories = oData.GetDataTable("SELECT * FROM deStepCategories");
            m_sError = oData.lastError;
            foreach(DataRow oRow in oCategories.Rows)
            {
                XmlElement oCategory = oRoot.OwnerDocument.CreateElement("category");
                oRoot.AppendChild(oCategory);
                oCategory.SetAttribute("name",oRow["STEPCATEGORYNAME"].ToString());
                oCategory.SetAttribute("id",oRow["STEPCATEGORYID"].ToString());
            }
            oData.Disconnect();
        }

        /// <summary>
        /// Adds the property types to the configuration XML.
        /// </summary>
        /// <param name="oPropertyTypes">The property types node in teh config</param>
        /// <param name="oDataTypes">Out param for a hashtable of the data id's for reference to steps</param>
        private void addPropertyTypesToConfig(XmlElement oPropertyTypes, ref Hashtable oDataTypes)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            DataTable oPropTypes = oData.GetDataTable("SELECT * FROM deStepDataTypes");
            m_sError = oData.lastError;
            foreach (DataRow oRow in oPropTypes.Rows)
            {
                XmlElement oPropType = oPropertyTypes.OwnerDocument.CreateElement("propertyType");
                oPropertyTypes.AppendChild(oPropType);
                oPropType.SetAttribute("name", oRow["DATATYPENAME"].ToString());
                oPropType.SetAttribute("namespace", oRow["DATATYPENAMESPACE"].ToString());
                oPropType.SetAttribute("DLL", oRow["DATATYPEDLLPATH"].ToString());

                // Keyed by id, because step inputs store the data type id and need to resolve it
                // to a name.
                oDataTypes[oRow["DATATYPEID"].ToString()] = oRow["DATATYPENAME"].ToString();
            }
            oData.Disconnect();
        }
        /// <summary>
        /// Create a full workflow defintion within the database.
        /// </summary>
        /// <param name="defName">The name of the definition</param>
        /// <param name="defXML">The XML for the definition</param>
        /// <returns>The deDefinition instance</returns>
        public deDefinition createDefinition(string defName, string defXML)
        {
            // The definition id is generated here, and the definition row is written before its
            // XML.
            string sDefID = System.Guid.NewGuid().ToString();

            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                // The current date comes as a database-specific expression, so it is placed
                // unquoted in the insert.
                string sCurrentDate = modGlobal.getDateForDB(m_oConnType);
                
                // A new definition always starts at version 1, owned by the user resolved in the
                // constructor.
                bool bResult = oData.NonQuery(String.Format("INSERT INTO deDefinitions (defID, defName, createdOn, createdBy, version, updatedOn) VALUES('{0}','{1}',{2},'{3}', 1, {4})",
                    sDefID, sqlText(defName), sCurrentDate, sqlText(m_userID), sCurrentDate));
                m_sError = oData.lastError;
                oData.Disconnect();
                // If the insert fails, null is returned and the reason is in errorMsg.
                if (!bResult)
                    return null;

                deDefinition oDef = new deDefinition(m_connectString, sDefID, m_externalUserID, m_userID);
                // The definition XML is stored through deDefinition after the row exists. If that
                // step throws, the row stays in place and null is returned.
                oDef.updateDefinition(defXML);

                return oDef;
            }
            catch (Exception err)
            {
                m_sError = err.Message + " " + err.StackTrace;
                return null;
            }
        }
        /// <summary>
        /// This method removes a workflow definition along including all snapshots and instances
        /// </summary>
        /// <param name="defID">The identifier of the definition to remove</param>
        /// <returns></returns>
        public bool removeDefinitionAndInstances(string defID)
        {
            //remove ALL Instances using the definition
            deDefinition oDef = getDefinition(defID);
            // Instances are removed before snapshots and before the definition row itself.
            oDef.removeAllInstances();
            // removeDefinition removes the snapshots again, so they are removed twice on this
            // path.
            oDef.removeAllSnapshots();

            if (!removeDefinition(defID))
                return false;

            return true;
        }


        /// <summary>
        /// Remove a workflow definition from the database...
        /// </summary>
        /// <param name="defID">The identifier of the definition to remove</param>
        /// <returns></returns>
        public bool removeDefinition(string defID)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            try
            {
                //removed all Shapshots using the definition
                deDefinition oDef = getDefinition(defID);
                // Snapshots are removed before the definition row is deleted.
                oDef.removeAllSnapshots();


                bool bResult = oData.NonQuery(String.Format("DELETE FROM deDefinitions WHERE defID='{0}'", sqlText(defID)));
                m_sError = oData.lastError;
                oData.Disconnect();

                return bResult;
            }
            catch (Exception err)
            {
                oData.Disconnect();
                m_sError = err.Message + " " + err.StackTrace;
                return false;
            }
        }
        /// <summary>
        /// Returns a deDefinition object using the name of the definition.
        /// </summary>
        /// <param name="defName">The name of the definition to use to gain the defintion</param>
        /// <returns>A deDefinition object</returns>
        public deDefinition getDefUsingName(string defName)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sSQL = "";
            if (m_oConnType == connectionType.SQL)
                sSQL = String.Format("SELECT TOP 1 defID FROM deDefinitions WHERE defName Like '{0}'", sqlText(defName));
            if (m_oConnType == connectionType.ORACLE)
                sSQL = String.Format("SELECT defID FROM deDefinitions WHERE defName Like '{0}' AND ROWNUM < 2", sqlText(defName));
            DataTable oDefs;
            // MySQL takes the name as a parameter.
            if (m_oConnType == connectionType.MySQL)
            {
                MySql.Data.MySqlClient.MySqlCommand oCommand = new MySql.Data.MySqlClient.MySqlCommand("SELECT defID FROM deDefinitions WHERE defName LIKE @defName LIMIT 1");
                oCommand.Parameters.AddWithValue("@defName", defName);
                oDefs = oData.GetDataTable(oCommand);
            }
            else
            {
                oDefs = oData.GetDataTable(sSQL);
            }
            m_sError = oData.lastError;
            if (oDefs != null && oDefs.Rows.Count > 0) //get the first one in the list
            {
                string sDefID = oDefs.Rows[0]["DEFID"].ToString();
                oData.Disconnect();
                return getDefinition(sDefID);
            }
            oData.Disconnect();
            return null;
        }
        
        /// <summary>
        /// Returns a deDefinition object using the identifier of the definition.
        /// </summary>
        /// <param name="defID">The identifier of the definition to use to gain the defintion</param>
        /// <returns>A deDefinition object</returns>
        public deDefinition getDefinition(string defID)
        {
            deDefinition oDef = new deDefinition(m_connectString, defID, m_externalUserID, m_userID);
            return oDef;
        }

        /// <summary>
        /// Returns a hashtable of all of the definitions that are within the database.
        /// </summary>
        /// <param name="createdByUserID">You can filter the results by the created user. Pass in "" to get all.</param>
        /// <returns>Hashtable of deDefinition objects within the database.</returns>
        public Hashtable getDefinitions(string createdByUserID)
        {
            Hashtable oDefs = new Hashtable();
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            string sSQL = "";
            // An empty string returns every definition. Passing null throws a
            // NullReferenceException here, before the try block.
            if (createdByUserID.Length > 0)
            {
                sSQL = String.Format("WHERE createdBy='{0}'", sqlText(createdByUserID));
            }
            try
            {
                DataTable oDefRes = oData.GetDataTable("SELECT defID FROM deDefinitions "+sSQL);
                m_sError = oData.lastError;
                string sDefID;
                foreach (DataRow oRow in oDefRes.Rows)
                {
                    sDefID = oRow["DEFID"].ToString();
                    // One deDefinition object is built per row, keyed by definition id.
                    oDefs[sDefID] = new deDefinition(m_connectString, sDefID, m_externalUserID, m_userID);
                }

                oData.Disconnect();
            }
            catch (Exception err)
            {
                m_sError = err.Message + " " + err.StackTrace;
                oData.Disconnect();
            }
            return oDefs;
        }
        /// <summary>
        /// Updates all strings to a property or step path with the passed in new path value
        /// Typically used when exporting and importing from one database to another or creating a clone.
        /// </summary>
        /// <param name="newPath">The new path value to change to</param>
        /// <returns></returns>
        public bool updateStepPaths(string newPath)
        {
            return updatePaths(newPath, "stepID", "stepDLLPath", "deStepDefs");
        }
        /// <summary>
        /// Updates all strings to a property or step path with the passed in new path value
        /// Typically used when exporting and importing from one database to another or creating a clone.
        /// </summary>
        /// <param name="newPath">The new path value to change to</param>
        /// <returns></returns>
        public bool updateDataTypePaths(string newPath)
        {
            return updatePaths(newPath, "dataTypeID", "dataTypeDLLPath", "deStepDataTypes");
        }

        /// <summary>
        /// Internal method used to update the step and data type physical paths within the database.
        /// </summary>
        /// <param name="newPath">the new path to set the path values to</param>
        /// <param name="idField">The database field to use for the id of the row</param>
        /// <param name="pathField">The database field to use for the path of the row</param>
        /// <param name="tableName">The database table name</param>
        /// <returns>Returns true</returns>
        private bool updatePaths(string newPath, string idField, string pathField, string tableName)
        {
            string sSQL = String.Format("SELECT {0}, {1} FROM {2}", idField, pathField, tableName);
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            DataTable oStepRes = oData.GetDataTable(sSQL);
            m_sError = oData.lastError;
            foreach (DataRow oStepRow in oStepRes.Rows)
            {
                string sStepID = oStepRow[idField].ToString();
                string sStepDLL = oStepRow[pathField].ToString();
                // Only the file name is kept, and its folder is replaced with this machine's
                // separator. "C:\old\steps\a.dll" or "/old/steps/a.dll" with newPath "/new"
                // becomes "/new/a.dll" here; a step with no DLL gets the folder alone.
                string[] sParts = sStepDLL.Split('\\', '/');
                string sNewStepDLL = Path.Combine(newPath, sParts[sParts.Length - 1]);
                sSQL = String.Format("UPDATE {0} SET {1}='{2}' WHERE {3}='{4}'", tableName, pathField, sqlText(sNewStepDLL), idField, sqlText(sStepID));
                oData.NonQuery(sSQL);
                m_sError = oData.lastError;
            }
            oData.Disconnect();
            // Returns true even if individual updates fail. errorMsg holds the last update's
            // error.
            return true;
        }

        /// <summary>
        /// Determines via the passed in step category name if it exists in the workflow database or not.
        /// </summary>
        /// <param name="stepCategoryName">The step category name to check</param>
        /// <param name="stepCategoryID">OUT param - the value of the step category id if it exists in the workflow database</param>
        /// <returns>Returns true if it exists - false if it does not exist within the database.</returns>
        public bool stepCategoryExists(string stepCategoryName, ref string stepCategoryID)
        {
            clsDataAccess oData = new clsDataAccess(m_connectString, true);
            int iCount = int.Parse(oData.GetScalarValue(String.Format("SELECT COUNT(stepCategoryID) FROM deStepCategories WHERE stepCategoryName='{0}'", sqlText(stepCategoryName))).ToString());
            m_sError = oData.lastError;
            bool bResult = iCount > 0;
            if (bResult)
            {
                // The id is read with a second query, and only after the count shows the category
                // exists.
                stepCategoryID = oData.GetScalarValue(String.Format("SELECT stepCategoryID FROM deStepCategories WHERE stepCategoryName='{0}'", sqlText(stepCategoryName))).ToString();
            }
            oData.Disconnect();
            return bResult;
        }
        /// <summary>
        /// Adds a step category to the list of categories within the workflow database.
        /// </summary>
        /// <param name="stepCategoryName">The name of the category to add</param>
        /// <param name="categoryID">The category ID to add</param>
        /// <returns></returns>
        public bool addStepCategory(string stepCategoryName, ref string categoryID)
        {
            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                int iCount = int.Parse(oData.GetScalarValue(String.Format("SELECT COUNT(stepCategoryID) FROM deStepCategories WHERE stepCategoryName='{0}'", sqlText(stepCategoryName))).ToString());
                m_sError = oData.lastError;
                if (iCount > 0)
                {
                    oData.Disconnect();
                    m_sError = String.Format("Step category {0} already exists", stepCategoryName);
                    return false;
                }

                // A blank id is replaced with a new GUID and returned through the ref parameter.
                if (string.IsNullOrWhiteSpace(categoryID) )
                {
                    categoryID = System.Guid.NewGuid().ToString();
                }
                string sSQL = String.Format("INSERT INTO deStepCategories(stepCategoryID, stepCategoryName) VALUES('{0}','{1}')", sqlText(categoryID), sqlText(stepCategoryName));
                bool bResult = oData.NonQuery(sSQL);
                if (!bResult)
                {
                    oData.Disconnect();
                    m_sError = oData.lastError;
                    return false;
                }
                deDesign.clearSettingsCache();
                oData.Disconnect();
                return true;
            }
            catch (Exception err)
            {
                m_sError = err.Message + " " + err.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Returns a SortedList of steps where the key is the name of the step along with its step ID - stepID.
        /// </summary>
        /// <param name="categoryID">The category ID.</param>
        /// <returns>Returns a SortedList of steps.</returns>
        public SortedList getStepsForCategory(string categoryID)
        {
            SortedList oList = new System.Collections.SortedList();
            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                // The 'start' step is left out of the list. Keys are step names, so if two steps
                // share a name, the later row overwrites the earlier one.
                DataTable oSteps = oData.GetDataTable(String.Format("SELECT stepID, stepName FROM deStepDefs WHERE stepCategory='{0}' AND stepName <> 'start' ORDER BY stepName", sqlText(categoryID)));
                foreach (DataRow oRow in oSteps.Rows)
                {
                    oList[oRow["STEPNAME"].ToString()] = oRow["STEPID"].ToString();
                }
                oData.Disconnect();
            }
            catch (Exception err)
            {
                // On failure, whatever was collected before the exception is returned, with the
                // reason in errorMsg.
                m_sError = err.Message + " " + err.StackTrace;
            }
            return oList;
        }

        /// <summary>
        /// This method returns all steps in the engine
        /// </summary>
        /// <returns></returns>
        public SortedList getAllSteps()
        {
            SortedList oList = new System.Collections.SortedList();
            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                // Same as getStepsForCategory, but across all categories.
                DataTable oSteps = oData.GetDataTable("SELECT stepID, stepName FROM deStepDefs WHERE stepName <> 'start' ORDER BY stepName");
                foreach (DataRow oRow in oSteps.Rows)
                {
                    oList[oRow["STEPNAME"].ToString()] = oRow["STEPID"].ToString();
                }
                oData.Disconnect();
            }
            catch (Exception err)
            {
                m_sError = err.Message + " " + err.StackTrace;
            }
            return oList;
        }

        /// <summary>
        /// Deletes a step category and any steps within it
        /// </summary>
        /// <param name="stepCategoryID">The step category ID</param>
        /// <returns></returns>
        public bool removeStepCategory(string stepCategoryID)
        {
            try
            {

                bool bResult = true;
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                
                //See if it is the engine category - we don't want to delete the engine category
                //or the steps contained within it.
                string sSQL = String.Format("SELECT stepCategoryName FROM deStepCategories WHERE stepCategoryID='{0}'", sqlText(stepCategoryID));
                string categoryName = (string)oData.GetScalarValue(sSQL);
                // Any letter case of "engine" is protected. The Engine category is never removed,
                // and false is returned without setting errorMsg, as for an unknown id.
                if (categoryName == null || categoryName.ToLower() == "engine")
                {
                    oData.Disconnect();
                    return false;
                }
                
                sSQL = String.Format("SELECT COUNT(stepCategory) FROM deStepDefs WHERE stepCategory='{0}'", sqlText(stepCategoryID));
                int iCount = int.Parse(oData.GetScalarValue(sSQL).ToString());

                // An empty category is simply deleted. Otherwise its steps are first moved into
                // Engine, so no step is left pointing at a missing category and dropped from the
                // configuration.
                if (iCount == 0)
                {
                    sSQL = String.Format("DELETE FROM deStepCategories WHERE stepCategoryID='{0}'", sqlText(stepCategoryID));
                    bResult = oData.NonQuery(sSQL);
                    if (!bResult)
                    {
                        oData.Disconnect();
                        m_sError = oData.lastError;
                        return false;
                    }
                }
                else
                {
                    sSQL = "SELECT stepCategoryID FROM deStepCategories WHERE stepCategoryName='Engine'";
                    string sEngineID = oData.GetScalarValue(sSQL).ToString();

                    // The move must happen before the delete. Steps left with a category id that
                    // no longer exists are omitted by addStepsToConfig.
                    sSQL = String.Format("UPDATE deStepDefs SET stepCategory='{0}' WHERE stepCategory='{1}'", sqlText(sEngineID), sqlText(stepCategoryID));
                    //Update all the steps within a category and set them to the engine category.
                    bResult = oData.NonQuery(sSQL);

                    sSQL = String.Format("DELETE FROM deStepCategories WHERE stepCategoryID='{0}'", sqlText(stepCategoryID));
                    if (bResult)
                        bResult = oData.NonQuery(sSQL);
                }
                deDesign.clearSettingsCache();
                oData.Disconnect();
                // False if the update or delete in the non-empty branch failed.
                return bResult;
            }
            catch (Exception err)
            {
                m_sError = err.Message + " " + err.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Assigns a step to a step category within the workflow designer.
        /// </summary>
        /// <param name="stepID">The step identifier</param>
        /// <param name="stepCategoryID">The step category identifier</param>
        /// <returns></returns>
        public bool addStepToCategory(string stepID, string stepCategoryID)
        {
            try
            {
                clsDataAccess oData = new clsDataAccess(m_connectString, true);
                // The category id is not checked. A step moved to an unknown category is omitted
                // from the configuration XML.
                bool bRes = oData.NonQuery(String.Format("UPDATE deStepDefs SET stepCategory='{0}' WHERE stepID='{1}'", sqlText(stepCategoryID), sqlText(stepID)));
                if (!bRes)
                {
                    oData.Disconnect();
                    m_sError = oData.lastError;
                    return false;
                }
                deDesign.clearSettingsCache();
                oData.Disconnect();
                return true;
            }
            catch (Exception err)
            {
                m_sError = err.Message + " " + err.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal.
        /// </summary>
        /// <param name="value">The value to escape</param>
        /// <returns>The escaped value</returns>
        private static string sqlText(string value)
        {
            // Single quotes are doubled so the value can sit inside a '...' literal. For example,
            // O'Brien becomes O''Brien. Null is returned as null.
            if (value == null)
                return null;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Workflow instance error message.
        /// </summary>
        public string errorMsg
        {
            // Holds the last error set by any method on this instance. Most methods overwrite it,
            // some with an empty string on success, so read it right after the call in question.
            get { return m_sError; }
        }
    }
}
