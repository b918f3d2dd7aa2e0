/*
 * Drives clsEngine directly on process XML built in memory, without a database. figure and link
 * write figure and connection elements, and testConfig maps the step types "step", "synchronize"
 * and "loop" to the two plug-ins in this assembly. run loads the model under instance "i1" and
 * processes it from start with the given variables. Results are read from the engine's status and
 * from the execution records in the model, e.g. runs counts how often a figure ran. The plug-ins
 * take their behaviour from figure properties, so each test shapes a run through the properties it
 * sets.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using welraLia.taldaRo;
using Xunit;

namespace welraLia.Tests
{
    /// <summary>
    /// Step plug-in the engine loads by reflection: sets the variable named in "set" (name=value),
    /// returns the processed "returnValue" property and waits when "state" is wait.
    /// </summary>
    public class clsTestStep
    {
        public clsStepReturn execute(clsEngineContext oContext)
        {
            // The processed value has variable references replaced, e.g. "total=variable.amount"
            // with amount 12 gives "total=12". A value with no '=' makes aSet[1] throw.
            string sSet = oContext.getProcessedProperty("set");
            if (sSet.Length > 0)
            {
                string[] aSet = sSet.Split('=');
                oContext.variables[aSet[0]] = new clsVariable(aSet[0], "Number", aSet[1]);
            }
            // The raw "state" property is read; only the text "wait" makes the step wait.
            stepState oState = oContext.getFigureProperty("state") == "wait" ? stepState.wait : stepState.complete;
            return new clsStepReturn(oContext.getProcessedProperty("returnValue"), oState);
        }
    }

    /// <summary>
    /// Loop plug-in: counts its runs in the variable "counter" and leaves after three.
    /// </summary>
    public class clsTestLoop
    {
        public clsStepReturn execute(clsEngineContext oContext)
        {
            clsVariable oCounter = oContext.getVariable("counter");
            // The counter is kept as text, so it is parsed, raised by one and written back.
            oCounter.varValue = (int.Parse(oCounter.varValue) + 1).ToString();
            // Runs 1 and 2 return "loop" and run 3 returns "loopCompleted", which gives three runs
            // of the loop figure and two of its body.
            return new clsStepReturn(int.Parse(oCounter.varValue) < 3 ? "loop" : "loopCompleted", stepState.complete);
        }
    }

    public class EngineTests
    {
        internal static clsConfig testConfig()
        {
            // The plug-ins are loaded from this test assembly's own file.
            string sDLL = typeof(clsTestStep).Assembly.Location;
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(string.Format("<reveConfig><category><item name='step' namespace='welraLia.Tests.clsTestStep' DLL='{0}'/>" +
                "<item name='synchronize' namespace='welraLia.Tests.clsTestStep' DLL='{0}'/><item name='loop' namespace='welraLia.Tests.clsTestLoop' DLL='{0}'/></category></reveConfig>", sDLL));
            return new clsConfig(oDoc, "");
        }

        internal static string figure(string id, string type, params string[] props)
        {
            // Each property splits at its first colon only, e.g.
            // "variables:amount:Number|total:Number" gives name "variables" and value
            // "amount:Number|total:Number".
            string sProps = string.Concat(props.Select(p => string.Format("<property name='{0}'>{1}</property>", p.Split(':')[0], p.Substring(p.IndexOf(':') + 1))));
            // The id doubles as the name, and every figure sits at position 0,0.
            return string.Format("<figure id='{0}' type='{1}' name='{0}' x='0' y='0'><properties>{2}</properties></figure>", id, type, sProps);
        }

        internal static string link(string src, string trg, string sLink = "")
        {
            // sLink fills both the label and the "link" property; the default "" makes an
            // unlabelled link.
            return string.Format("<connection srcParentID='{0}' trgParentID='{1}' label='{2}' router=''><properties><property name='link'>{2}</property></properties><line/></connection>", src, trg, sLink);
        }

        internal static clsEngine run(Hashtable oStartVars, params string[] parts)
        {
            clsEngine oEngine = new clsEngine("<process>" + string.Concat(parts) + "</process>", testConfig(), "i1");
            // Several tests pass null start variables.
            oEngine.processFromStart(oStartVars);
            return oEngine;
        }

        private static int runs(clsEngine oEngine, string figureID)
        {
            // Counts the figure's execution elements that carry an id attribute.
            return oEngine.getUIModel().getFigure(figureID).figureNode.SelectNodes("./execution[@id]").Count;
        }

        [Fact]
        public void startVariablesPlugInStepReturnValueAndEvalLinks()
        {
            // The start keys differ in case from the declared names "amount" and "note", yet both
            // values arrive.
            Hashtable oStart = new Hashtable();
            oStart["amount"] = "12";
            oStart["NOTE"] = "hi";
            clsEngine oEngine = run(oStart,
                figure("s", "start", "variables:amount:Number|total:Number|note:String"),
                figure("a", "step", "returnValue:yes", "set:total=variable.amount"),
                figure("b", "step"), figure("c", "step"), figure("d", "step"), figure("e", "step"),
                link("s", "a"), link("a", "b", "yes"), link("a", "c", "no"),
                link("b", "d", "eval:total > 10"), link("b", "e", "eval:!(total > 10)"));

            Assert.Equal("finish", oEngine.getStatus);
            // a returns "yes", so b runs and c does not. total is 12, so the "total > 10" link to
            // d is taken and its negation to e is not.
            Assert.Equal(new[] { 1, 1, 0, 1, 0 }, new[] { "a", "b", "c", "d", "e" }.Select(f => runs(oEngine, f)));
            // Both an upper-case and a lower-case key find a master variable.
            Assert.Equal("12", oEngine.getUIModel().getMasterVariables()["TOTAL"].varValue);
            Assert.Equal("hi", oEngine.getUIModel().getMasterVariables()["note"].varValue);
        }

        [Fact]
        public void aFailingPlugInEndsTheStartRunInError()
        {
            // "set:total" has no '=', so the plug-in throws and the run ends in "error".
            clsEngine oEngine = run(null, figure("s", "start"), figure("a", "step", "set:total"), link("s", "a"));
            Assert.Equal("error", oEngine.getStatus);
        }

        [Fact]
        public void waitingStepGoesOnAfterCompleteWaitingStep()
        {
            clsEngine oEngine = run(null, figure("s", "start"), figure("w", "step", "state:wait"), figure("n", "step"),
                link("s", "w"), link("w", "n", "done"));
            Assert.Equal("sleeping", oEngine.getStatus);
            Assert.Equal("w", oEngine.getUIModel().getWaitStepNames());

            // A new engine built from the saved process XML resumes, as it would after a reload.
            clsEngine oResumed = new clsEngine(oEngine.getProcessXML(), testConfig(), "i1");
            clsFigure oWait = oResumed.getUIModel().getFigure("w");
            // The figure's wait iteration tells which run of w to complete with "done".
            oResumed.completeWaitingStep("w", int.Parse(oWait.getWaitIteration()), "done");
            // Processing then continues along w's "done" link to n.
            oResumed.processFromFigure(oWait, "done");

            Assert.Equal("finish", oResumed.getStatus);
            Assert.False(oResumed.getUIModel().hasWaitSteps());
            Assert.Equal(1, runs(oResumed, "n"));
        }

        [Fact]
        public void loopFigureGoesRoundUntilLoopCompleted()
        {
            clsEngine oEngine = run(null, figure("s", "start", "variables:counter:Number"), figure("l", "loop"), figure("body", "step"), figure("end", "step"),
                link("s", "l"), link("l", "body", "loop"), link("body", "l"), link("l", "end", "loopCompleted"));

            // The loop figure runs three times, the body twice and the end once.
            Assert.Equal(new[] { 3, 2, 1 }, new[] { "l", "body", "end" }.Select(f => runs(oEngine, f)));
        }

        [Fact]
        public void synchronizeFigureWaitsForAllIncomingLinks()
        {
            // Start fans out to a and b, and both lead into sync.
            clsEngine oEngine = run(null, figure("s", "start"), figure("a", "step"), figure("b", "step"), figure("sync", "synchronize"), figure("end", "step"),
                link("s", "a"), link("s", "b"), link("a", "sync"), link("b", "sync"), link("sync", "end"));

            SortedList<int, clsExecutionIteration> oRuns = oEngine.getUIModel().getExecutionIterations();
            // sync runs once, and only after both branches; it comes fourth in run order.
            Assert.Equal(new[] { "s", "a", "b", "sync", "end" }, oRuns.Values.Select(r => r.getFigure().id));
            // Values[3] is sync's run, stored with the status "complete".
            Assert.Equal("complete", oRuns.Values[3].getProperty("stepExecStatus"));
            Assert.Equal("finish", oEngine.getStatus);
        }

        [Fact]
        public void aWaitInAnEarlierBranchKeepsTheRunSleeping()
        {
            string[] aModel = { figure("s", "start"), figure("x", "step"), figure("w", "step", "state:wait"), figure("y", "step"),
                link("s", "x"), link("x", "w"), link("x", "y") };
            clsEngine oEngine = run(null, aModel);
            // The wait in w's branch keeps the whole run sleeping, even though y's branch can
            // finish.
            Assert.Equal("sleeping", oEngine.getStatus);
            Assert.Equal("w", oEngine.getUIModel().getWaitStepNames());

            clsEngine oFresh = new clsEngine("<process>" + string.Concat(aModel) + "</process>", testConfig(), "i1");
            // Processing x alone returns wait, because a branch below it waits.
            Assert.Equal(stepState.wait, oFresh.processFigure(oFresh.getUIModel().getFigure("x"), null, new SortedList<string, clsVariable>()));
        }

        [Fact]
        public void figurePropertyIsStoredAsTextEvenWithoutAPropertiesElement()
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml("<process><figure id='f' type='step'/></process>");
            clsFigure oFigure = new clsFigure((XmlElement)oDoc.DocumentElement.FirstChild);
            // The value holds & and <, and it reads back unchanged, so it is stored as text rather
            // than as markup.
            oFigure.setProperty("note", "a & <b>");
            Assert.Equal("a & <b>", oFigure.getProperty("note"));
        }

        [Fact]
        public void afternoonDateForMySqlAndOracle()
        {
            // The provider in the connection text picks the date syntax: MySql gets a quoted
            // literal, and Oracle gets to_date with a 24-hour format.
            clsEngineContext oMySql = new clsEngineContext("i1", null, null, null, null, null, "Provider=MySqlClient;Server=x", default(executionMode));
            Assert.Equal("'2026-12-14 17:09:00'", oMySql.getDateForDB("2026-12-14 17:09:00"));
            clsEngineContext oOracle = new clsEngineContext("i1", null, null, null, null, null, "Provider=OraOLEDB.Oracle;Data Source=x", default(executionMode));
            Assert.Equal("to_date('2026-12-14 17:09:00', 'YYYY-MM-DD HH24:MI:SS')", oOracle.getDateForDB("2026-12-14 17:09:00"));
        }

        [Fact]
        public void resetGoesOnFromTheResetPoint()
        {
            string[] aModel = { figure("s", "start"), figure("a", "step", "returnValue:ok"), figure("w", "step", "state:wait"),
                link("s", "a"), link("a", "w", "ok") };
            // After the run, a is run 1 and w is run 2, which is waiting.
            clsEngine oEngine = run(null, aModel);
            clsUIModel oModel = oEngine.getUIModel();

            Dictionary<int, clsExecutionIteration> oCleanup = new Dictionary<int, clsExecutionIteration>();
            // Resetting to w's first iteration collects w's run, key 2, for cleanup.
            Assert.True(oModel.resetBackToFigure("w", "1", ref oCleanup));
            Assert.Equal(new[] { 2 }, oCleanup.Keys);
            // Resetting to a's last run adds key 1.
            Assert.True(oModel.resetBackToLastFigureIteration("a", ref oCleanup));
            Assert.Equal(new[] { 1, 2 }, oCleanup.Keys.OrderBy(k => k));
            // The caller removes the collected runs itself; after that only s remains.
            foreach (clsExecutionIteration oRun in oCleanup.Values) oRun.getFigure().removeIteration(oRun);
            Assert.Equal(new[] { "s" }, oModel.getExecutionIterations().Values.Select(r => r.getFigure().id));

            string sFigureID = "", sReturnVal = "x";
            // The restart point is s with an empty return value, which replaces the "x" passed in.
            Assert.True(oModel.getStartAfterReset(ref sFigureID, ref sReturnVal));
            Assert.Equal("s", sFigureID);
            Assert.Equal("", sReturnVal);

            // Resuming from s on the reset XML runs a and w again, and the run sleeps once more.
            clsEngine oResumed = new clsEngine(oModel.getModelXML(), testConfig(), "i1");
            oResumed.processFromFigure(oResumed.getUIModel().getFigure(sFigureID), sReturnVal);
            Assert.Equal("sleeping", oResumed.getStatus);
            Assert.Equal(new[] { "s", "a", "w" }, oResumed.getUIModel().getExecutionIterations().Values.Select(r => r.getFigure().id));
        }

        [Fact]
        public void allPossiblePathsOfABranchingModel()
        {
            // Only the model is loaded; no engine runs.
            clsUIModel oModel = new clsUIModel(testConfig());
            oModel.loadModelXML("<process>" + figure("s", "start") + figure("a", "step") + figure("b", "step") + figure("c", "step") +
                link("s", "a") + link("a", "b", "yes") + link("a", "c", "no") + link("b", "a", "again") + link("b", "c") + "</process>");

            // The back link from b to a adds no path, which leaves one path through b and one
            // straight to c.
            Assert.Equal(new[] { "s|a|b|c", "s|a|c" }, oModel.generateAllPossiblePaths());
        }
    }
}
