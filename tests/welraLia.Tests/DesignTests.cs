/*
 * Tests the design API against the test database at testDb.connectString: users, definitions,
 * snapshots, the step catalogue and the cached configuration XML. Each test makes its rows under
 * unique names from wf.id, so runs cannot clash. It asserts through the API, then checks rows
 * directly with wf.count and wf.rows, and removes what it made. Definitions go through
 * definitionTests.Dispose, steps and data types through removeStepAndType, and users through
 * wf.delete. Several tests need the built-in "Engine" category and the seeded "start" and "task"
 * steps to be in the database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using welraLia.deDataAccess;
using welraLia.valtaLio;
using Xunit;

namespace welraLia.Tests
{
    /// <summary>Helpers of the database tests: unique ids, direct row access and task definitions.</summary>
    internal static class wf
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so an id can sit inside a name or a
        /// quoted SQL literal as it is.
        /// </summary>
        public static string id() { return Guid.NewGuid().ToString("N"); }

        /// <summary>
        /// Each call opens its own clsDataAccess and disconnects it in finally, so the connection
        /// is released even when f throws or an assertion fails inside it.
        /// </summary>
        public static T db<T>(Func<clsDataAccess, T> f)
        {
            clsDataAccess oData = new clsDataAccess(testDb.connectString, true);
            try { return f(oData); } finally { oData.Disconnect(); }
        }

        public static long count(string table, string where)
        {
            // The table and the condition are put into the SQL exactly as given, so callers quote
            // their own values, e.g. "defID='" + id + "'". The scalar is parsed through its text,
            // so "2" comes back as 2.
            return db(d => long.Parse(d.GetScalarValue(string.Format("SELECT COUNT(*) FROM {0} WHERE {1}", table, where)).ToString()));
        }

        /// <summary>
        /// All stops at the first deleteRecord that returns false, and the ids after it are not
        /// tried; the overall result is discarded.
        /// </summary>
        public static void delete(string table, string key, params string[] ids) { db(d => ids.All(i => d.deleteRecord(table, key, i))); }

        public static DataRow[] rows(DataTable oTable, string column, string value)
        {
            // Matches on the cell's text. Callers pass column names in upper case, e.g.
            // "SNAPSHOTNAME", as the returned tables carry them.
            return oTable.Rows.Cast<DataRow>().Where(r => r[column].ToString() == value).ToArray();
        }

        /// <summary>A start declaring CNID, then seeded 'task' steps t1, t2, ... in a row, each for the initiator.</summary>
        public static string taskDef(int tasks)
        {
            // The start figure declares CNID as a String, and every task below reads it for its
            // name and routed item.
            string sXML = EngineTests.figure("start", "start", "variables:CNID:String");
            // For taskDef(2): t1 is named "t1 variable.CNID", assigned to variable.initiatorID and
            // linked from start; t2 is built the same way and linked from t1. The same count
            // always gives the same text, which lets tests compare stored XML with a fresh taskDef
            // call.
            for (int i = 1; i <= tasks; i++)
                sXML += EngineTests.figure("t" + i, "task", "taskName:t" + i + " variable.CNID", "routedItem:variable.CNID",
                    "assignedTo:variable.initiatorID", "waitForAll:true") + EngineTests.link(i == 1 ? "start" : "t" + (i - 1), "t" + i);
            return "<process>" + sXML + "</process>";
        }
    }

    /// <summary>Test classes that make definitions: Dispose removes them with their instances, alerts and tasks.</summary>
    public abstract class definitionTests : IDisposable
    {
        /// <summary>
        /// The design facade runs under the user name that the subclass passes in; all helpers
        /// below share it.
        /// </summary>
        protected readonly deDesign oDesign;
        /// <summary>
        /// Holds the ids of definitions made through track, in the order they were made.
        /// </summary>
        private readonly List<string> aDefIDs = new List<string>();

        protected definitionTests(string user) { oDesign = new deDesign(testDb.connectString, user); }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards. So only
        /// definitions passed through track are removed, each with its instances.
        /// </summary>
        public void Dispose() { foreach (string sDefID in aDefIDs) oDesign.removeDefinitionAndInstances(sDefID); }

        protected deDefinition track(deDefinition oDef) { aDefIDs.Add(oDef.defID); return oDef; }

        /// <summary>
        /// A null name becomes "def-" plus a unique id, so tests that do not care about the name
        /// cannot collide.
        /// </summary>
        protected deDefinition newDef(string xml, string name = null) { return track(oDesign.createDefinition(name ?? "def-" + wf.id(), xml)); }
    }

    public class DesignTests : definitionTests
    {
        public DesignTests() : base("design-test") { }

        /// <summary>
        /// getProperties returns a table keyed by the upper-case column name, e.g. "defXML" is read
        /// back under "DEFXML".
        /// </summary>
        private static string prop(deDefinition oDef, string name) { return oDef.getProperties(name)[name.ToUpper()].ToString(); }

        private string engineCategoryID()
        {
            string sID = "";
            // stepCategoryExists fills the id through ref. The assert makes any caller fail at
            // once if the built-in Engine category is missing.
            Assert.True(oDesign.stepCategoryExists("Engine", ref sID));
            return sID;
        }

        // users

        [Fact]
        public void createUserIsFoundByItsExternalNameWithItsAdminFlagAndRefusedTwice()
        {
            // Both external names are unique per run. The admin's display name holds an
            // apostrophe, so the insert has to carry a quote through.
            string sAdmin = "admin-" + wf.id(), sPlain = "plain-" + wf.id(), sAdminID = "", sPlainID = "", sAgainID = "";
            // Other users may already exist, so the test only checks that the count grows by at
            // least two.
            long lBefore = oDesign.getUserCount();
            Assert.True(oDesign.createUser(sAdmin, "O'Admin", "a@x", true, ref sAdminID));
            Assert.True(oDesign.createUser(sPlain, "Plain", "p@x", false, ref sPlainID));

            Assert.Equal(sAdminID, oDesign.getUserIDFromExternalUserID(sAdmin));
            Assert.True(oDesign.getUserUsingExternalUserName(sAdmin).isAdmin());
            Assert.False(oDesign.getUserUsingExternalUserName(sPlain).isAdmin());
            // An unknown external name gives an empty string, not null.
            Assert.Equal("", oDesign.getUserIDFromExternalUserID("nobody-" + wf.id()));
            Assert.True(oDesign.getUserCount() >= lBefore + 2);
            Assert.True(oDesign.getUsers().ContainsKey(sPlainID));
            // A second user with the same external name is refused with "already exists" in
            // errorMsg, and the row count below shows that no second row was written.
            Assert.False(oDesign.createUser(sPlain, "Again", "", false, ref sAgainID));
            Assert.Contains("already exists", oDesign.errorMsg);
            Assert.Equal(1, wf.count("deUsers", "deExternalUserName='" + sPlain + "'"));
            wf.delete("deUsers", "deUserID", sAdminID, sPlainID);
        }

        // definitions

        [Fact]
        public void createDefinitionIsFoundByNameWithItsXML()
        {
            string sName = "def-" + wf.id(), sXML = wf.taskDef(1);
            deDefinition oDef = newDef(sXML, sName);

            Assert.Equal(oDef.defID, oDesign.getDefUsingName(sName).defID);
            // The stored XML comes back character for character.
            Assert.Equal(sXML, prop(oDef, "defXML"));
            Assert.Equal("1", prop(oDef, "version"));
            // createdBy holds the workflow user id, not the user name that was passed to deDesign.
            Assert.Equal(oDesign.getWorkflowUserID(), prop(oDef, "createdBy"));
            // An unknown name gives null.
            Assert.Null(oDesign.getDefUsingName("missing-" + wf.id()));
        }

        [Fact]
        public void copyDefinitionCopiesTheXMLAndRefusesANameThatExists()
        {
            deDefinition oDef = newDef(wf.taskDef(2));
            string sCopyName = "copy-" + wf.id();
            // The copy is tracked so that Dispose removes it along with the original.
            deDefinition oCopy = track(oDef.copyDefinition(sCopyName));

            Assert.NotEqual(oDef.defID, oCopy.defID);
            Assert.Equal(sCopyName, prop(oCopy, "defName"));
            Assert.Equal(prop(oDef, "defXML"), prop(oCopy, "defXML"));
            // Copying again under the name the copy now holds returns null and sets errorMsg.
            Assert.Null(oDef.copyDefinition(sCopyName));
            Assert.Equal("Definition name already exists", oDef.errorMsg);
        }

        [Fact]
        public void updateDefinitionAndUpdatePropertiesAreStored()
        {
            deDefinition oDef = newDef(wf.taskDef(1));
            string sNewName = "renamed-" + wf.id();
            Assert.True(oDef.updateDefinition(wf.taskDef(2)));
            // The Hashtable is keyed by column name; the rename is checked by looking the
            // definition up under the new name.
            Assert.True(oDef.updateProperties(new Hashtable { { "defName", sNewName } }));

            Assert.Equal(wf.taskDef(2), prop(oDef, "defXML"));
            Assert.Equal(oDef.defID, oDesign.getDefUsingName(sNewName).defID);
        }

        [Fact]
        public void removeDefinitionAndInstancesRemovesItsInstancesAndSnapshots()
        {
            // This definition is not tracked, because the test removes it itself and Dispose would
            // otherwise try to remove it a second time.
            deDefinition oDef = oDesign.createDefinition("def-" + wf.id(), wf.taskDef(1));
            string sFirst = oDef.createInstance("first").instanceID, sSecond = oDef.createInstance("second").instanceID;
            Assert.True(oDef.createSnapshot("before removal"));

            Assert.True(oDesign.removeDefinitionAndInstances(oDef.defID));
            // Both instances, the snapshot and the definition row must all be gone.
            Assert.Equal(0, wf.count("deInstances", string.Format("instanceID IN ('{0}','{1}')", sFirst, sSecond)));
            Assert.Equal(0, wf.count("deDefinitionSnapshots", "defID='" + oDef.defID + "'"));
            Assert.Equal(0, wf.count("deDefinitions", "defID='" + oDef.defID + "'"));
        }

        // snapshots

        [Fact]
        public void restoreSnapshotBringsBackTheXMLOfTheSnapshotAndRemoveSnapshotDropsIt()
        {
            deDefinition oDef = newDef(wf.taskDef(1));
            Assert.True(oDef.createSnapshot("one task"));
            Assert.True(oDef.createSnapshot("other"));
            // A name made only of a space is refused.
            Assert.False(oDef.createSnapshot(" "));
            Assert.True(oDef.snapshotAlreadyExists("one task"));
            Assert.False(oDef.snapshotAlreadyExists("two tasks"));

            Assert.True(oDef.updateDefinition(wf.taskDef(2)));
            // The snapshot id is looked up by name in the list table, whose columns come back in
            // upper case.
            string sSnapshotID = wf.rows(oDef.getListOfSnapshots(), "SNAPSHOTNAME", "one task")[0]["SNAPSHOTID"].ToString();
            // Restoring puts the one-task XML back over the two-task XML written just above.
            Assert.True(oDef.restoreSnapshot(sSnapshotID));
            Assert.Equal(wf.taskDef(1), prop(oDef, "defXML"));

            // Only the named snapshot is dropped; "other" stays.
            Assert.True(oDef.removeSnapshot(sSnapshotID));
            Assert.False(oDef.snapshotAlreadyExists("one task"));
            Assert.True(oDef.snapshotAlreadyExists("other"));
        }

        // step configuration

        private static XmlDocument xml(string format, params object[] args)
        {
            // Attribute values in the formats use single quotes, and braces act only as
            // placeholders.
            XmlDocument oDoc = new XmlDocument(); oDoc.LoadXml(string.Format(format, args)); return oDoc;
        }

        /// <summary>
        /// The data type gets a unique name, the given namespace and the DLL "types.dll"; its name
        /// is returned for use and cleanup.
        /// </summary>
        private string importDataType(string sNamespace = "ns.type")
        {
            string sName = "dt" + wf.id();
            Assert.True(oDesign.importDataType(xml("<propertyTypes><propertyType name='{0}' namespace='{1}' DLL='types.dll'/></propertyTypes>", sName, sNamespace)));
            return sName;
        }

        private static XmlDocument stepXML(string name, string dataType)
        {
            // The item's namespace and DLL point at clsTestStep in this test assembly. It has one
            // required property "set" of the given data type and one return value "done" labelled
            // "Done".
            return xml("<item name='{0}' label='Test step' namespace='welraLia.Tests.clsTestStep' DLL='{1}'><properties><property name='set' label='Set' " +
                "dataType='{2}' required='true'/></properties><returns><return value='done' label='Done'/></returns></item>", name, typeof(clsTestStep).Assembly.Location, dataType);
        }

        private static void removeStepAndType(string stepID, string dataType)
        {
            // The input and return rows are deleted before the step row. clearSettingsCache runs
            // last, so the next getConfigurationXML is built without these rows. Callers pass ""
            // as stepID when they made only a data type.
            foreach (string sTable in new[] { "deStepInputs", "deStepReturns", "deStepDefs" }) wf.delete(sTable, "stepID", stepID);
            wf.delete("deStepDataTypes", "dataTypeName", dataType);
            deDesign.clearSettingsCache();
        }

        [Fact]
        public void importedDataTypeAndStepAreExportedAndNotImportedTwice()
        {
            string sType = importDataType(), sName = "Step" + wf.id(), sStepID = "", sOtherID = "";
            // exportDataType returns XML text, which is parsed again here to read the attributes.
            XmlElement oType = (XmlElement)xml(oDesign.exportDataType(sType)).SelectSingleNode("/propertyTypes/propertyType");
            Assert.Equal(new[] { sType, "ns.type", "types.dll" }, new[] { "name", "namespace", "DLL" }.Select(a => oType.GetAttribute(a)));
            // Importing the exported document again is refused with "<name> already exists".
            Assert.False(oDesign.importDataType(oType.OwnerDocument));
            Assert.Equal(sType + " already exists", oDesign.errorMsg);

            Assert.True(oDesign.importStep(stepXML(sName, sType), ref sStepID));
            XmlElement oItem = xml(oDesign.exportStep(sName)).DocumentElement;
            // The exported item carries the id that import gave the step and the DLL path as it
            // was imported.
            Assert.Equal(new[] { sStepID, typeof(clsTestStep).Assembly.Location }, new[] { oItem.GetAttribute("id"), oItem.GetAttribute("DLL") });
            XmlElement oProp = (XmlElement)oItem.SelectSingleNode("properties/property[@name='set']");
            Assert.Equal(new[] { sType, "true" }, new[] { oProp.GetAttribute("dataType"), oProp.GetAttribute("required") });
            Assert.Equal("Done", ((XmlElement)oItem.SelectSingleNode("returns/return[@value='done']")).GetAttribute("label"));
            // A newly imported step lands in the Engine category, listed with its name as key and
            // its id as value.
            Assert.Equal(sStepID, oDesign.getStepsForCategory(engineCategoryID())[sName]);

            Assert.False(oDesign.importStep(stepXML(sName, sType), ref sOtherID));
            Assert.Equal(sName + " step already exists", oDesign.errorMsg);
            // A step whose property names an unknown data type is refused with "step data type not
            // found".
            Assert.False(oDesign.importStep(stepXML("step" + wf.id(), "unknown" + wf.id()), ref sOtherID));
            Assert.Contains("step data type not found", oDesign.errorMsg);
            removeStepAndType(sStepID, sType);
        }

        [Fact]
        public void stepCategoriesAreAddedAndRemovedButEngineStays()
        {
            string sName = "cat-" + wf.id(), sID = "", sFoundID = "", sSecondID = "";
            Assert.True(oDesign.addStepCategory(sName, ref sID));
            Assert.True(oDesign.stepCategoryExists(sName, ref sFoundID));
            Assert.Equal(sID, sFoundID);
            // A second category with the same name is refused.
            Assert.False(oDesign.addStepCategory(sName, ref sSecondID));

            Assert.True(oDesign.removeStepCategory(sID));
            Assert.False(oDesign.stepCategoryExists(sName, ref sFoundID));
            // Removing the built-in Engine category is refused, and the category still exists
            // afterwards.
            Assert.False(oDesign.removeStepCategory(engineCategoryID()));
            Assert.True(oDesign.stepCategoryExists("Engine", ref sFoundID));
        }

        [Fact]
        public void stepListsLeaveOutStartAndARemovedCategoryHandsItsStepsToEngine()
        {
            // Both lists hold "task" but leave out "start".
            SortedList oAll = oDesign.getAllSteps(), oEngine = oDesign.getStepsForCategory(engineCategoryID());
            Assert.True(oAll.ContainsKey("task") && oEngine.ContainsKey("task"));
            Assert.False(oAll.ContainsKey("start") || oEngine.ContainsKey("start"));

            string sType = importDataType(), sName = "step" + wf.id(), sStepID = "", sCatID = "";
            Assert.True(oDesign.importStep(stepXML(sName, sType), ref sStepID));
            Assert.True(oDesign.addStepCategory("cat-" + wf.id(), ref sCatID));
            // Moving a step into another category takes it out of the Engine list.
            Assert.True(oDesign.addStepToCategory(sStepID, sCatID));
            Assert.Equal(new[] { sName }, oDesign.getStepsForCategory(sCatID).Keys.Cast<string>());
            Assert.False(oDesign.getStepsForCategory(engineCategoryID()).ContainsKey(sName));

            // Removing the category hands its steps back to Engine.
            Assert.True(oDesign.removeStepCategory(sCatID));
            Assert.True(oDesign.getStepsForCategory(engineCategoryID()).ContainsKey(sName));
            removeStepAndType(sStepID, sType);
        }

        [Fact]
        public void configurationXMLIsCachedUntilClearSettingsCache()
        {
            string sName = "dt" + wf.id(), sPath = string.Format("//propertyType[@name='{0}']", sName);
            // The cache is cleared first, so the next read builds it from the current rows.
            deDesign.clearSettingsCache();
            Assert.NotNull(oDesign.getConfigurationXML().SelectSingleNode("/reveConfig/category[@name='Engine']/item[@name='task']"));
            // Written past the API, so the cache file stays.
            wf.db(d => d.insertRecord("deStepDataTypes", new Hashtable { { "dataTypeID", wf.id() }, { "dataTypeName", sName } }));

            // The row added behind the API does not show up in the XML, because the cached copy is
            // returned.
            Assert.Null(oDesign.getConfigurationXML().SelectSingleNode(sPath));
            deDesign.clearSettingsCache();
            // After the cache is cleared, the XML is built again and holds the new type.
            Assert.NotNull(oDesign.getConfigurationXML().SelectSingleNode(sPath));
            // An empty step id is passed because only a data type was made. The cache clear inside
            // removeStepAndType takes the type out of the cache again.
            removeStepAndType("", sName);
        }

        [Fact]
        public void updateStepPathsPutsEachFileNameInTheNewFolder()
        {
            // Every step's path is saved first, and the finally block writes each one back even if
            // an assertion fails.
            DataTable oSaved = wf.db(d => d.GetDataTable("SELECT stepID, stepDLLPath FROM deStepDefs"));
            try
            {
                Assert.True(oDesign.updateStepPaths("/srv/steps"));
                DataTable oPaths = wf.db(d => d.GetDataTable("SELECT stepName, stepDLLPath FROM deStepDefs"));
                // Expected paths: "start" gets the folder alone, and "task" gets the folder joined
                // to its DLL file name, "welraLia.valtaLio.dll".
                Assert.Equal(new[] { "/srv/steps", "/srv/steps/welraLia.valtaLio.dll" }, new[] { "start", "task" }.Select(s => wf.rows(oPaths, "STEPNAME", s)[0]["STEPDLLPATH"]));
            }
            finally
            {
                foreach (DataRow oRow in oSaved.Rows)
                    wf.db(d => d.updateRecord("deStepDefs", new Hashtable { { "stepID", oRow["STEPID"] }, { "stepDLLPath", oRow["STEPDLLPATH"] } }, "stepID"));
            }
        }

        [Fact]
        public void compareConfigurationSettingsReportsWhatTheDatabaseLacks()
        {
            // The data type is stored with namespace "ns.db", which the reference below
            // contradicts.
            string sType = importDataType("ns.db"), sMissing = "step" + wf.id();
            // The reference holds four differences. The type has namespace "ns.other", type
            // "none…" is absent from the database, task has an extra property and an extra return
            // value, and there is an unknown step item.
            string sReference = string.Format("<reveConfig><propertyTypes><propertyType name='{0}' namespace='ns.other'/><propertyType name='none{1}'/></propertyTypes>" +
                "<category><item name='task'><properties><property name='taskName'/><property name='extra' dataType='text'/></properties>" +
                "<returns><return value='completed'/><return value='maybe'/></returns></item><item name='{1}'/></category></reveConfig>", sType, sMissing);
            DataTable oTypeDiffs = new DataTable(), oStepDiffs = new DataTable();
            // One table of differences is filled for data types and one for steps.
            oDesign.compareConfigurationSettings(sReference, ref oTypeDiffs, ref oStepDiffs);

            // A namespace mismatch shows the database and reference values. A missing type leaves
            // Property, DBValue and NewValue empty.
            Assert.Equal(new[] { "namespace|ns.db|ns.other|data type property does not match", "|||data type does not exist" },
                oTypeDiffs.Rows.Cast<DataRow>().Select(r => r["Property"] + "|" + r["DBValue"] + "|" + r["NewValue"] + "|" + r["Comments"]));
            // taskName and "completed" exist in the database and yield no rows. A missing
            // property's comment ends with its data type, and a missing step leaves Item empty.
            Assert.Equal(new[] { "task|extra|step property does not exist - text", "task|maybe|step return value does not exist", sMissing + "||step does not exist" },
                oStepDiffs.Rows.Cast<DataRow>().Select(r => r["Step"] + "|" + r["Item"] + "|" + r["Comments"]));
            removeStepAndType("", sType);
        }
    }
}
