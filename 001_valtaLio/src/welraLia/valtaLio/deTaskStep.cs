using System;
using System.Collections;
using welraLia.deDataAccess;
using welraLia.taldaRo;

namespace welraLia.valtaLio
{
    /// <summary>
    /// Step plug-in that hands a task to a person: it writes one open deTasks row for the
    /// executing iteration and leaves the step waiting until deRuntime.completeTask moves it on.
    /// </summary>
    public class deTaskStep
    {
        /// <summary>
        /// The task is read from the figure's properties with their variable tokens replaced:
        /// taskName, taskBody, dueDate, routedItem, assignedTo, choices ('|' separated) and
        /// waitForAll.
        /// </summary>
        public clsStepReturn execute(clsEngineContext oContext)
        {
            Hashtable oFields = new Hashtable();
            oFields["deTaskID"] = Guid.NewGuid().ToString();
            oFields["deInstanceID"] = oContext.instanceID;
            oFields["deStepID"] = oContext.figure.id;
            oFields["deIteration"] = oContext.executingIteration.iterationNumber();
            oFields["deTaskName"] = oContext.getProcessedProperty("taskName");
            oFields["deTaskBody"] = oContext.getProcessedProperty("taskBody");
            oFields["deTaskDueDate"] = oContext.getProcessedProperty("dueDate");
            oFields["deRoutedItem"] = oContext.getProcessedProperty("routedItem");
            oFields["deTaskAssignedTo"] = oContext.getProcessedProperty("assignedTo");
            oFields["deTaskChoices"] = oContext.getProcessedProperty("choices");
            oFields["deWaitForAll"] = oContext.getProcessedProperty("waitForAll").ToLower() == "true" ? 1 : 0;
            oFields["deTaskStatus"] = "open";
            oFields["deTaskStarted"] = DateTime.Now;

            clsDataAccess oData = new clsDataAccess(oContext.connectionString, true);
            oData.insertRecord("deTasks", oFields);
            oData.Disconnect();

            return new clsStepReturn("", stepState.wait);
        }
    }
}
