/*
 * Tests the event bus and the clsDataAccess helpers against the test database. The event test
 * defines an event and a handler, subscribes the handler, publishes, and drives runEventEngine
 * until the handler's result is recorded. It then runs a failing event through processEvent and
 * removes everything it created. The data tests write deXLinks rows under a made-up instance id.
 * They read the rows back through a separate wf.db connection, so only committed data counts.
 */
using System.Collections;
using System.Data;
using System.Linq;
using welraLia.deDataAccess;
using welraLia.valtaLio;
using Xunit;

namespace welraLia.Tests
{
    /// <summary>Handler the bus loads by reflection: marks the event executed, echoing parameter "cn" as its message, or throws for cn "fail".</summary>
    public class clsTestEventHandler : deIEventHandler
    {
        public void execute(deEventContext oContext)
        {
            if ((string)oContext.getEventParameters()["cn"] == "fail") throw new System.InvalidOperationException("handler failed");
            // The message given to markEventProcessed is stored in the publisher row's errors
            // column, which the test matches as errors='cn=4711'.
            oContext.markEventProcessed(deEventServiceBus.eventStatus.executed, "cn=" + oContext.getEventParameters()["cn"]);
        }
    }

    public class EventAndDataTests
    {
        [Fact]
        public void publishedEventIsHandledBySubscribedHandlerInRunEventEngine()
        {
            deEventServiceBus oBus = new deEventServiceBus(testDb.connectString, "event-test");
            string sEvent = "ev-" + wf.id(), sHandler = "handler-" + wf.id();
            Assert.True(oBus.createEventDefinition(sEvent, "tests"));
            // A second definition with an existing name is refused with false rather than
            // duplicated.
            Assert.False(oBus.createEventDefinition(sEvent, "tests"));
            Assert.True(oBus.createEventHandlerDefinition(sHandler, typeof(clsTestEventHandler).FullName, typeof(clsTestEventHandler).Assembly.Location));
            // The create calls return only a bool, so the new IDs are looked up by name in the
            // category and handler listings.
            string sEventDefID = wf.rows(oBus.getEventsForCategory("tests"), "EVENTNAME", sEvent)[0]["EVENTDEFID"].ToString();
            string sHandlerID = wf.rows(oBus.getEventHandlers(), "EVENTHANDLERDEFNAME", sHandler)[0]["EVENTHANDLERDEFID"].ToString();

            // Subscribing the same handler twice, once with an extra argument and once without,
            // still yields a single subscriber row, as the check below expects.
            Assert.True(oBus.addEventSubscribers(sEventDefID, sHandlerID, sHandlerID));
            Assert.True(oBus.addEventSubscribers(sEventDefID, sHandlerID));
            DataRow[] aSubscribers = oBus.getEventSubscribersForEvent(sEventDefID).Tables[0].Rows.Cast<DataRow>().ToArray();
            Assert.Equal(new[] { sHandler }, aSubscribers.Select(r => r["EVENTHANDLERDEFNAME"].ToString()));

            Assert.True(oBus.publishEvent(sEventDefID, "tests", new Hashtable { { "cn", "4711" } }, deEventServiceBus.eventPriority.high));
            // Taking [0] assumes this definition has exactly one published event at this point.
            string sEventID = wf.rows(oBus.getEventsByStatus(deEventServiceBus.eventStatus.published), "EVENTDEFID", sEventDefID)[0]["EVENTID"].ToString();
            // One published event per call, the most urgent first; an engine service may take it too.
            string sDone = string.Format("eventID='{0}' AND eventStatus='executed'", sEventID);
            // Up to 50 rounds 50 ms apart, about 2.5 s in all, with runEventEngine called only
            // while no executed row exists. The loop stops as soon as this event has been
            // executed, whether by this call or by another engine.
            for (int i = 0; i < 50 && wf.count("deEventPublisher", sDone) == 0; i++, System.Threading.Thread.Sleep(50)) oBus.runEventEngine();
            // Success sets status executed and a processed timestamp, and keeps the handler's
            // message in errors.
            Assert.Equal(1, wf.count("deEventPublisher", sDone + " AND errors='cn=4711' AND eventProcessedDateTime IS NOT NULL"));

            Assert.True(oBus.publishEvent(sEventDefID, "tests", new Hashtable { { "cn", "fail" } }, deEventServiceBus.eventPriority.high));
            // The first event is already executed, so the only published row left for this
            // definition is the new one.
            string sFailedID = wf.rows(oBus.getEventsByStatus(deEventServiceBus.eventStatus.published), "EVENTDEFID", sEventDefID)[0]["EVENTID"].ToString();
            // processEvent runs this one event directly; the handler's exception message becomes
            // errors, with status error.
            oBus.processEvent(sFailedID);
            Assert.Equal(1, wf.count("deEventPublisher", string.Format("eventID='{0}' AND eventStatus='error' AND errors='handler failed'", sFailedID)));
            Assert.True(oBus.removeEventSubscriber(aSubscribers[0]["EVENTSUBID"].ToString()));
            Assert.True(oBus.removeEventHandler(sHandlerID));
            Assert.True(oBus.removeEventDefinition(sEventDefID));
            // Publisher rows are deleted through wf.delete for both event IDs.
            wf.delete("deEventPublisher", "eventID", sEventID, sFailedID);
        }

        // clsDataAccess record helpers and transactions, on deXLinks rows of a made-up instance id

        private static string links(string instanceID)
        {
            // Joins the instance's rows as "stepID/iteration" with ";" in stepID order, and gives
            // "" when there are none.
            return wf.db(d => string.Join(";", d.GetDataTable(string.Format("SELECT stepID, iteration FROM deXLinks WHERE instanceID='{0}' ORDER BY stepID", instanceID))
                .Rows.Cast<DataRow>().Select(r => r[0] + "/" + r[1])));
        }

        /// <summary>
        /// Builds the column/value map that the record helpers write to deXLinks.
        /// </summary>
        private static Hashtable link(string id, string step, int iteration) { return new Hashtable { { "instanceID", id }, { "stepID", step }, { "iteration", iteration } }; }

        [Fact]
        public void recordHelpersInsertUpdateUpsertAndDeleteRows()
        {
            string sID = "dal-" + wf.id();
            clsDataAccess oData = new clsDataAccess(testDb.connectString, true);
            Assert.True(oData.insertRecord("deXLinks", link(sID, "a", 1)));
            Assert.True(oData.insertRecord("deXLinks", link(sID, "b", 1)));
            // The third argument lists the key columns, comma-separated: their values pick the
            // row, and the other entries are written to it, so b's iteration goes from 1 to 2.
            Assert.True(oData.updateRecord("deXLinks", link(sID, "b", 2), "instanceID,stepID"));
            Assert.Equal("a/1;b/2", links(sID));

            // With an existing key, upsert updates the row (a: 1 to 5); with a new key, it inserts
            // (c).
            Assert.True(oData.upsertRecord("deXLinks", link(sID, "a", 5), "instanceID,stepID"));
            Assert.True(oData.upsertRecord("deXLinks", link(sID, "c", 1), "instanceID,stepID"));
            // A key list naming a column absent from the map makes upsert return false and write
            // nothing, so d never appears.
            Assert.False(oData.upsertRecord("deXLinks", link(sID, "d", 1), "instanceID,missing"));
            Assert.Equal("a/5;b/2;c/1", links(sID));

            // Deleting by column and value removes every row of the instance.
            Assert.True(oData.deleteRecord("deXLinks", "instanceID", sID));
            Assert.Equal("", links(sID));
            oData.Disconnect();
        }

        [Fact]
        public void rollbackTransactionLeavesNothingAndCommitKeepsTheRows()
        {
            string sID = "dal-" + wf.id();
            clsDataAccess oData = new clsDataAccess(testDb.connectString, true);
            oData.beginTransaction();
            oData.insertRecord("deXLinks", link(sID, "rolled", 1));
            Assert.True(oData.NonQuery(string.Format("UPDATE deXLinks SET iteration=2 WHERE instanceID='{0}'", sID)));
            // Rollback undoes both the insert and the update made inside the transaction.
            oData.rollbackTransaction();
            Assert.Equal("", links(sID));

            oData.beginTransaction();
            oData.insertRecord("deXLinks", link(sID, "kept", 1));
            // Until commit, the other connection used by links sees none of the inserted rows.
            Assert.Equal("", links(sID));
            oData.commitTransaction();
            Assert.Equal("kept/1", links(sID));

            oData.deleteRecord("deXLinks", "instanceID", sID);
            oData.Disconnect();
        }
    }
}
