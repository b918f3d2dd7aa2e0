/*
 * Runs the seeded ChangeNotice definition through the engine service against the test database. An
 * instance is started with CNID 4711, and one runOnce pass leaves it sleeping on a single open
 * task. The task is completed through deRuntime, and a second pass finishes the instance with no
 * open tasks left. The runOnce calls carry the instance forward between these checks.
 */
using System.Collections;
using System.Data;
using System.Linq;
using welraLia.valtaLio;
using Xunit;

namespace welraLia.Tests
{
    public class EngineServiceTests
    {
        private static string status(deInstance oInstance)
        {
            // The status is read from the stored instance, keyed in upper case.
            return oInstance.getProperties("status")["STATUS"].ToString();
        }

        [Fact]
        public void changeNoticeWaitsOnItsTaskAndFinishesWhenTheTaskIsCompleted()
        {
            // A definition named ChangeNotice must already exist in the test database.
            deDefinition oDef = new deDesign(testDb.connectString, "cn-service-test").getDefUsingName("ChangeNotice");
            deInstance oInstance = oDef.createInstance("CN service test");
            Hashtable oVars = new Hashtable();
            oVars["CNID"] = "4711";
            Assert.True(oInstance.execute(oVars));

            // One service pass; the engine itself is not driven directly here.
            deEngineService.runOnce(testDb.connectString, "engine");

            Assert.Equal("sleeping", status(oInstance));
            deRuntime oRuntime = new deRuntime(testDb.connectString, "cn-service-test");
            DataRow[] aTasks = oRuntime.getOpenTasks().Rows.Cast<DataRow>().Where(r => r["DEINSTANCEID"].ToString() == oInstance.instanceID).ToArray();
            Assert.Single(aTasks);
            // The task's routed item holds the CNID value that was passed at start.
            Assert.Equal("4711", aTasks[0]["DEROUTEDITEM"].ToString());

            Assert.True(oRuntime.completeTask(aTasks[0]["DETASKID"].ToString(), "completed", ""));
            // The second pass picks up the completed task and carries the instance to "finish".
            deEngineService.runOnce(testDb.connectString, "engine");

            Assert.Equal("finish", status(oInstance));
            Assert.Equal(0, oRuntime.getOpenTasks().Rows.Cast<DataRow>().Count(r => r["DEINSTANCEID"].ToString() == oInstance.instanceID));
        }
    }
}
