/*
 * Runs instances of task definitions through deRuntime against the test database and checks open
 * tasks, instance status, resets, engine alerts, admin calls and deBusinessIntelligence
 * statistics. runUntil is the shared driver. It calls runEngine while the instance still has
 * notStarted alerts, and returns once the queue is empty and a caller's condition holds.
 * atFirstTask and completeFirstTask build on it to bring an instance to its open task at t1, and
 * then to t2. Definitions come from wf.taskDef through the base class's newDef. The tests rely on
 * the step ids start, t1 and t2 in those definitions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Xml;
using welraLia.valtaLio;
using Xunit;

namespace welraLia.Tests
{
    /// <summary>Instances of definitions made of the seeded 'task' step, run by deRuntime.runEngine.</summary>
    public class RuntimeTests : definitionTests
    {
        /// <summary>
        /// xUnit builds a new test-class object per test, so each test gets its own runtime object.
        /// </summary>
        private readonly deRuntime oRuntime = new deRuntime(testDb.connectString, "runtime-test");

        public RuntimeTests() : base("runtime-test") { }

        private deDefinition newDef(int tasks) { return newDef(wf.taskDef(tasks)); }

        private static Hashtable vars(string cnID) { return new Hashtable { { "CNID", cnID } }; }

        private static string status(deInstance oInstance) { return oInstance.getProperties("status")["STATUS"].ToString(); }

        /// <summary>
        /// The default condition selects the instance's queued, not yet run engine alerts.
        /// </summary>
        private static string where(deInstance oInstance, string condition = "status='notStarted'")
        {
            return string.Format("instanceID='{0}' AND {1}", oInstance.instanceID, condition);
        }

        private DataRow[] openTasks(deInstance oInstance, string userID = null)
        {
            // Without a user the call lists open tasks generally; with one, that user's. Either
            // way the rows are filtered to this instance.
            return wf.rows(userID == null ? oRuntime.getOpenTasks() : oRuntime.getOpenTasks(userID), "DEINSTANCEID", oInstance.instanceID);
        }

        /// <summary>Runs the engine until the instance has no queued alert and done() holds (another runner may take its alerts).</summary>
        private bool runUntil(deInstance oInstance, Func<bool> done)
        {
            // At most 100 rounds. The engine runs only while alerts are queued, and otherwise the
            // loop waits 100 ms. done() is checked only when the queue is empty, and the method
            // returns false if it never holds.
            for (int i = 0; i < 100; i++)
            {
                if (wf.count("deEngineAlerts", where(oInstance)) > 0) oRuntime.runEngine();
                else if (done()) return true;
                else Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>A new instance of a task definition, executed and run to its open task at t1.</summary>
        private deInstance atFirstTask(int tasks, deDefinition oDef = null)
        {
            // Passing oDef lets several instances share one definition.
            deInstance oInstance = (oDef ?? newDef(tasks)).createInstance("rt instance");
            Assert.True(oInstance.execute(vars("4711")));
            Assert.True(runUntil(oInstance, () => openTasks(oInstance).Length == 1));
            return oInstance;
        }

        private string completeFirstTask(deInstance oInstance)
        {
            // Assumes exactly one task is open, the one at t1.
            string sTaskID = openTasks(oInstance)[0]["DETASKID"].ToString();
            Assert.True(oRuntime.completeTask(sTaskID, "completed", "fine"));
            // Waits until a task at t2 has opened, which means the engine has processed the
            // completion.
            Assert.True(runUntil(oInstance, () => openTasks(oInstance).Any(r => r["DESTEPID"].ToString() == "t2")));
            return sTaskID;
        }

        // instances and tasks

        [Fact]
        public void executeRunsToTheTaskAndCompleteTaskGoesOnToTheNextTask()
        {
            deInstance oInstance = newDef(2).createInstance("rt instance");
            Assert.Equal("NotStarted", status(oInstance));
            Assert.True(oInstance.execute(vars("4711")));
            // execute only queues an alert at the start step; nothing has run yet.
            Assert.Equal(1, wf.count("deEngineAlerts", where(oInstance, "startStep='start' AND status='notStarted'")));

            Assert.True(runUntil(oInstance, () => openTasks(oInstance).Length == 1));
            DataRow oTask = openTasks(oInstance)[0];
            // The task name and routed item both carry the CNID value passed to execute.
            Assert.Equal(new[] { "t1", "t1 4711", "4711" }, new[] { "DESTEPID", "DETASKNAME", "DEROUTEDITEM" }.Select(c => oTask[c].ToString()));
            // While a task is open the instance sleeps, and waitSteps names the step it waits on.
            Assert.Equal("sleeping", status(oInstance));
            Assert.Equal("t1", oInstance.getProperties("waitSteps")["WAITSTEPS"]);

            string sTaskID = completeFirstTask(oInstance);
            DataRow oDone = oRuntime.getTask(sTaskID).Rows[0];
            Assert.Equal(new[] { "completed", "fine" }, new[] { oDone["DETASKSTATUS"].ToString(), oDone["DETASKCOMMENT"].ToString() });
            // Only t2's task remains open, so completing t1 closed its task.
            Assert.Single(openTasks(oInstance));
            Assert.Equal("t2", oInstance.getProperties("waitSteps")["WAITSTEPS"]);
        }

        [Fact]
        public void extendTaskAndReAssignTaskChangeTheOpenTask()
        {
            deInstance oInstance = atFirstTask(1);
            string sTaskID = openTasks(oInstance)[0]["DETASKID"].ToString(), sOtherID = "";
            Assert.True(oDesign.createUser("other-" + wf.id(), "Other", "", false, ref sOtherID));

            Assert.True(oRuntime.extendTask(sTaskID, 3));
            // The due date becomes today plus 3 days at midnight, compared as DateTime.ToString
            // text.
            Assert.Equal(DateTime.Today.AddDays(3).ToString(), oRuntime.getTask(sTaskID).Rows[0]["DETASKDUEDATE"].ToString());
            Assert.False(oRuntime.extendTask("missing-" + wf.id(), 3));

            Assert.True(oRuntime.reAssignTask(sTaskID, sOtherID));
            // After reassignment the task no longer appears in the list without a user, but does
            // appear in sOtherID's list.
            Assert.Empty(openTasks(oInstance));
            Assert.Single(openTasks(oInstance, sOtherID));
            wf.delete("deUsers", "deUserID", sOtherID);
        }

        [Fact]
        public void resetBackToFigureAndExecuteResumeAtTheResetPoint()
        {
            deInstance oInstance = atFirstTask(2);
            // Resetting to a step that has not run yet fails and leaves the status unchanged.
            Assert.False(oInstance.resetBackToFigure("t2", "1"));
            Assert.Equal("sleeping", status(oInstance));
            completeFirstTask(oInstance);
            // Once t2 has run, resetting to its iteration "1" sets status Reset and closes the
            // open task.
            Assert.True(oInstance.resetBackToFigure("t2", "1"));
            Assert.Equal("Reset", status(oInstance));
            Assert.Empty(openTasks(oInstance));

            Assert.True(oInstance.execute());
            // Executing after the reset queues an alert from t1 with its recorded returnValue
            // completed, so the engine re-enters t2.
            Assert.Equal(1, wf.count("deEngineAlerts", where(oInstance, "startStep='t1' AND returnValue='completed' AND status='notStarted'")));
            Assert.True(runUntil(oInstance, () => openTasks(oInstance).Length == 1));
            Assert.Equal("t2", openTasks(oInstance)[0]["DESTEPID"]);
            // Only one t2 run is listed: the earlier one was dropped by the reset.
            Assert.Equal(new[] { "start", "t1", "t2" }, oInstance.getExecutionIterations().Values.Select(r => r.getFigure().id));
        }

        [Fact]
        public void resetBackToLastAndFirstFigureIterationRemoveTheTasksOfTheRemovedRuns()
        {
            deInstance oInstance = atFirstTask(2);
            // || still calls the second reset whenever the first returns false, so the assertion
            // requires both to fail before t2 has run.
            Assert.False(oInstance.resetBackToLastFigureIteration("t2") || oInstance.resetBackToFirstFigureIteration("t2"));
            Assert.Equal("sleeping", status(oInstance));
            completeFirstTask(oInstance);
            Assert.True(oInstance.resetBackToLastFigureIteration("t2"));
            Assert.True(oInstance.execute());
            Assert.True(runUntil(oInstance, () => openTasks(oInstance).Length > 0));
            Assert.Single(openTasks(oInstance));

            // Resetting to t1's first iteration also removes the task opened at t2, leaving none
            // open.
            Assert.True(oInstance.resetBackToFirstFigureIteration("t1"));
            Assert.Empty(openTasks(oInstance));
        }

        [Fact]
        public void continueRouteStepDropsOnlyItsOwnInstancesTimeoutAlerts()
        {
            deDefinition oDef = newDef(1);
            deInstance oInstance = atFirstTask(1, oDef), oOther = atFirstTask(1, oDef);
            // Both instances share the definition and get the same kind of timeout alert on t1.
            Assert.True(oInstance.createEngineAlert("t1", new Hashtable(), "timeout") && oOther.createEngineAlert("t1", new Hashtable(), "timeout"));

            // Continuing t1 removes this instance's timeout alert and leaves the other instance's
            // alert queued.
            Assert.True(oInstance.continueRouteStep("t1", "completed", "1"));
            Assert.Equal(0, wf.count("deEngineAlerts", where(oInstance, "returnValue='timeout'")));
            Assert.Equal(1, wf.count("deEngineAlerts", where(oOther, "returnValue='timeout'")));
        }

        [Fact]
        public void taskAndResetCallsGiveBackTheirConnections()
        {
            long[] aCounts = new long[2];
            for (int i = 0; i < 2; i++)  // the first round fills the connection pool
            {
                deInstance oInstance = atFirstTask(2);
                oInstance.getTasks();
                completeFirstTask(oInstance);
                Assert.True(oInstance.resetBackToFigure("t1", "1"));
                // Counts the MySQL connections of user welralia; equal counts after both rounds
                // mean the second round left no extra connections open.
                aCounts[i] = wf.count("information_schema.PROCESSLIST", "USER='welralia'");
            }
            Assert.Equal(aCounts[0], aCounts[1]);
        }

        // runtime admin

        [Fact]
        public void anEngineErrorLeavesTheInstanceInErrorAndListedWithErrors()
        {
            deInstance oInstance = atFirstTask(1);
            // An alert naming a step that does not exist makes the engine fail the instance; () =>
            // true just drains the queue.
            Assert.True(oInstance.createEngineAlert("missing", new Hashtable(), "completed"));
            Assert.True(runUntil(oInstance, () => true));

            Assert.Equal("error", status(oInstance));
            Assert.True(oRuntime.getInstances(instanceStatus.WithErrors).ContainsKey(oInstance.instanceID));
        }

        [Fact]
        public void getInstancesRunningListsAnExecutingInstance()
        {
            deInstance oInstance = newDef(1).createInstance("rt running");
            Assert.True(oInstance.execute(vars("1")));
            // Right after execute, before any engine run, the status is executing and the instance
            // is listed as Running.
            Assert.Equal("executing", status(oInstance));
            Assert.True(oRuntime.getInstances(instanceStatus.Running).ContainsKey(oInstance.instanceID));
            // The per-creator listing is keyed by instance id and holds deInstance objects.
            Assert.IsType<deInstance>(oRuntime.getInstances(oInstance.getProperties("createdBy")["CREATEDBY"].ToString())[oInstance.instanceID]);
        }

        [Fact]
        public void alertCountsFollowTheQueueAndClearEngineAlertsDropsTheProcessedOnes()
        {
            deInstance oInstance = newDef(1).createInstance("rt alerts");
            Assert.True(oInstance.execute(vars("1")));
            // The checks use >= because other instances' alerts may share the queue.
            Assert.True(oRuntime.getUnProcessedEngineAlertCount() >= 1);
            Assert.True(runUntil(oInstance, () => openTasks(oInstance).Length == 1));
            Assert.True(oRuntime.getProcessedEngineAlertCount() >= 1);

            Assert.True(oInstance.createEngineAlert("t1", new Hashtable(), "completed"));
            // Clearing drops the executed alerts but keeps the queued one just created.
            Assert.True(oRuntime.clearEngineAlerts());
            Assert.Equal(0, wf.count("deEngineAlerts", where(oInstance, "status='executed'")));
            Assert.Equal(1, wf.count("deEngineAlerts", where(oInstance)));
            oRuntime.abortInstance(oInstance.instanceID);
        }

        [Fact]
        public void abortInstanceClosesItsOpenTasksAndQueuedAlerts()
        {
            deInstance oInstance = atFirstTask(1);
            Assert.True(oInstance.createEngineAlert("t1", new Hashtable(), "completed"));
            // Aborting closes the open task and marks the queued alert closed instead of deleting
            // it.
            oRuntime.abortInstance(oInstance.instanceID);

            Assert.Empty(openTasks(oInstance));
            Assert.Equal(1, wf.count("deTasks", string.Format("deInstanceID='{0}' AND deTaskStatus='closed'", oInstance.instanceID)));
            Assert.Equal(0, wf.count("deEngineAlerts", where(oInstance)));
            Assert.Equal(1, wf.count("deEngineAlerts", where(oInstance, "status='closed'")));
        }

        [Fact]
        public void removeInstanceRemovesItsAlertsTasksAndLinks()
        {
            deInstance oInstance = atFirstTask(1);
            // Adds a link row so that removal is checked on deXLinks too.
            wf.db(d => d.insertRecord("deXLinks", new Hashtable { { "instanceID", oInstance.instanceID }, { "stepID", "t1" }, { "iteration", 1 } }));

            Assert.True(oRuntime.removeInstance(oInstance.instanceID));
            // Each entry is "table.column"; the part before the dot names the table to count in.
            Assert.All(new[] { "deInstances.instanceID", "deEngineAlerts.instanceID", "deTasks.deInstanceID", "deXLinks.instanceID" },
                c => Assert.Equal(0, wf.count(c.Split('.')[0], c + "='" + oInstance.instanceID + "'")));
        }

        // business intelligence

        [Fact]
        public void countsAndStepExecutionTimesPerInstanceAndPerDefinition()
        {
            deDefinition oDef = newDef(1);
            deInstance oInstance = atFirstTask(1, oDef);
            atFirstTask(1, oDef);
            deBusinessIntelligence oBI = new deBusinessIntelligence(testDb.connectString);
            // The per-definition count is exact; the global counts only have a lower bound.
            Assert.Equal(2, oBI.getNumberOfInstances(oDef.defID));
            Assert.True(oBI.getNumberOfInstances() >= 2 && oBI.getNumberOfDefinitions() >= 1 && oBI.getNumberOfUsers() >= 1);

            SortedDictionary<int, clsStatItem> oTimes = oBI.getStepExecutionTimesForInstance(oInstance.instanceID);
            Assert.Equal(new[] { "start", "t1" }, oTimes.Values.Select(s => s.label));
            // Every step's times satisfy 0 <= low <= avg <= high.
            Assert.All(oTimes.Values, s => Assert.True(s.low <= s.avg && s.avg <= s.high && s.low >= 0));
            Assert.Equal(new[] { "start", "t1" }, oBI.getStepExecutionTimesForDefinition(oDef.defID).Values.Select(s => s.label));
        }

        [Fact]
        public void stepExecutionTimesForADefinitionKeepEachStepWhenInstancesTookOtherBranches()
        {
            // The task t1 goes on to a when completed and to b when rejected, so a and b are both the third run of their instance.
            string sBranches = string.Concat(new[] { "a", "b" }.Select(s => EngineTests.figure(s, "task", "taskName:" + s, "assignedTo:variable.initiatorID")));
            // Appends figures a and b and links them from t1 by the return values completed and
            // rejected.
            deDefinition oDef = newDef(wf.taskDef(1).Replace("</process>", sBranches + EngineTests.link("t1", "a", "completed") + EngineTests.link("t1", "b", "rejected") + "</process>"));
            foreach (string sAction in new[] { "completed", "rejected" })
            {
                deInstance oInstance = atFirstTask(1, oDef);
                Assert.True(oRuntime.completeTask(openTasks(oInstance)[0]["DETASKID"].ToString(), sAction, ""));
                // Waits for a task at a step other than t1, that is a or b.
                Assert.True(runUntil(oInstance, () => openTasks(oInstance).Any(r => r["DESTEPID"].ToString() != "t1")));
            }

            // Sorting makes the check ignore key order; four labels mean a and b did not overwrite
            // each other.
            Assert.Equal(new[] { "a", "b", "start", "t1" }, new deBusinessIntelligence(testDb.connectString).getStepExecutionTimesForDefinition(oDef.defID).Values.Select(s => s.label).OrderBy(s => s));
        }

        [Fact]
        public void mostAndLeastCommonPathNameAnInstanceOfEachPath()
        {
            deDefinition oDef = newDef(1);
            string sRun = atFirstTask(1, oDef).instanceID, sAlsoRun = atFirstTask(1, oDef).instanceID;
            // Created but never executed, so it has no runs.
            string sNotRun = oDef.createInstance("not run").instanceID;

            SortedDictionary<string, clsStatItem> oPaths = new deBusinessIntelligence(testDb.connectString).getMostLeastCommonPath(oDef.defID);
            // MaxInstance names one of the two run instances; its high of 2 matches the two
            // instances on that path, and the unrun one is MinInstance with low 1.
            Assert.Contains(oPaths["MaxInstance"].label, new[] { sRun, sAlsoRun });
            Assert.Equal(sNotRun, oPaths["MinInstance"].label);
            Assert.Equal(2, oPaths["MaxInstance"].high);
            Assert.Equal(1, oPaths["MinInstance"].low);
        }

        [Fact]
        public void auditTrailListsTheMessagesInExecutionOrder()
        {
            deInstance oInstance = atFirstTask(2);
            completeFirstTask(oInstance);
            DataTable oTrail = new deBusinessIntelligence(testDb.connectString).getAuditTrailForInstance(oInstance.getProperties("instanceXML")["INSTANCEXML"].ToString());

            DataRow[] aRows = oTrail.Rows.Cast<DataRow>().ToArray();
            // INDEX numbers the rows 1, 2, … n with no gaps.
            Assert.Equal(Enumerable.Range(1, aRows.Length), aRows.Select(r => (int)r["INDEX"]));
            Assert.Equal(new[] { "start", "t1", "t2" }, aRows.Select(r => r["STEPNAME"].ToString()).Distinct());
            DataRow oAction = aRows.Single(r => r["KEY"].ToString() == "TaskAction");
            Assert.Equal("t1", oAction["STEPNAME"]);
            // The TaskAction message ends with the action the task was completed with.
            Assert.EndsWith("a value of: completed", oAction["MSG"].ToString());
        }

        [Fact]
        public void statisticsLeaveOutTheRunOfAWaitingSynchronize()
        {
            // sync is linked from both start and t1, so start's arrival leaves sync waiting on t1.
            string sXML = wf.taskDef(1).Replace("</process>", EngineTests.figure("sync", "synchronize") + EngineTests.link("t1", "sync") + EngineTests.link("start", "sync") + "</process>");
            deDefinition oDef = newDef(sXML);
            deInstance oInstance = atFirstTask(1, oDef);
            // Multiple wait steps are joined with "|".
            Assert.Equal("t1|sync", oInstance.getProperties("waitSteps")["WAITSTEPS"]);
            deBusinessIntelligence oBI = new deBusinessIntelligence(testDb.connectString);

            DataTable oTrail = oBI.getAuditTrailForInstance(oInstance.getProperties("instanceXML")["INSTANCEXML"].ToString());
            // The waiting sync run is absent from the audit trail, from the variable states and
            // from the path count.
            Assert.Equal(new[] { "start", "t1" }, oTrail.Rows.Cast<DataRow>().Select(r => r["STEPNAME"].ToString()).Distinct());
            Hashtable oVarNames = new Hashtable();
            Assert.Equal(new[] { "start", "task" }, oBI.getVariableStates(oInstance.instanceID, ref oVarNames).Values.Select(e => e.GetAttribute("figureType")));
            Assert.Equal(1, oBI.getMostLeastCommonPath(oDef.defID)["MaxInstance"].high);
        }

        [Fact]
        public void variableStatesGiveEachExecutionAndTheVariableNames()
        {
            deInstance oInstance = atFirstTask(1);
            Hashtable oVarNames = new Hashtable();
            SortedList<int, XmlElement> oStates = new deBusinessIntelligence(testDb.connectString).getVariableStates(oInstance.instanceID, ref oVarNames);

            Assert.Equal(new[] { "start", "task" }, oStates.Values.Select(e => e.GetAttribute("figureType")));
            // The variable names include CNID from execute and initiatorID.
            Assert.True(oVarNames.ContainsKey("CNID") && oVarNames.ContainsKey("initiatorID"));
        }
    }
}
