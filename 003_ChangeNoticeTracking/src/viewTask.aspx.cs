/*
 * Shows one workflow task with its change notice and lets the user approve or reject it. On every
 * request the task id is read from the query string. On the first load only, the page reads the
 * task from the workflow runtime, uses its routed item to look up the matching cnData row, and
 * fills the labels. Both buttons complete the same task, each with its own outcome string.
 */
using welraLia.valtaLio;
using welraLia.deDataAccess;
using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Resources;

namespace ChangeNoticeTracking
{
    public partial class viewTask : System.Web.UI.Page
    {
        /// <summary>
        /// Page_Load sets this before any click handler runs, so the buttons act on the task named
        /// in the current query string.
        /// </summary>
        private string sTaskID = "";

        protected void Page_Load(Object sender, EventArgs e)
        {
            // Stays empty if the task is not found, and the cnData query then searches for an
            // empty cnNumber.
            string deRoutedItem = "";
            //extract the deTaskID from the qry string
            sTaskID = Request.QueryString["taskID"].ToString();            
            // On a postback the labels are not refilled here.
            if (!IsPostBack)
            {
                deRuntime wfRuntime = new deRuntime(clsConfig.workflowConnectString, clsConfig.workflowUserID);
                //get a task
                DataTable dTable = wfRuntime.getTask(sTaskID);
                // Only the first row is used. A null or empty result leaves the task labels unset.
                if (dTable != null && dTable.Rows.Count > 0)
                {
                    lblName.Text = dTable.Rows[0]["deTaskName"].ToString();
                    lblDesc.Text = dTable.Rows[0]["deTaskBody"].ToString();
                    lblExpDate.Text = dTable.Rows[0]["deTaskDueDate"].ToString();
                    // This routed item is the value matched against cnNumber in the next query.
                    deRoutedItem = dTable.Rows[0]["deRoutedItem"].ToString();
                }
                //connect to the Change Notice database
                clsDataAccess appDB = new clsDataAccess(clsConfig.appConnectString);
                //create a query
                dTable = appDB.GetDataTable(String.Format("SELECT * FROM cnData WHERE cnNumber='{0}'", deRoutedItem.Replace("'", "''")));
                // Quotes were doubled in the query above so the value stays inside the SQL string
                // literal. Only the first matching row is displayed.
                if (dTable != null && dTable.Rows.Count > 0)
                {
                    lblCNNumber.Text = dTable.Rows[0]["cnNumber"].ToString();
                    lblCNName.Text = dTable.Rows[0]["cnName"].ToString(); 
                    lblCNDesc.Text = dTable.Rows[0]["cnDescription"].ToString();
                    lblCNStatus.Text = dTable.Rows[0]["cnStatus"].ToString();
                    lblCNCreatedOn.Text = dTable.Rows[0]["cnCreatedOn"].ToString();
                    lblCNCreatedBy.Text = dTable.Rows[0]["cnCreatedBy"].ToString();
                }
                //close the connection
                appDB.Disconnect();
            }      
        }

        /// <summary>
        /// Completes the task with outcome "completed" and an empty third argument. On success both
        /// buttons are hidden so this page cannot complete the task a second time.
        /// </summary>
        protected void btnApproveCN_Click(object sender, EventArgs e)
        {
            deRuntime wfRuntime = new deRuntime(clsConfig.workflowConnectString, clsConfig.workflowUserID);
            //complete the task as approved
            if (wfRuntime.completeTask(sTaskID, "completed", ""))
            {
                lblStatus.Text = "Change Notice has been approved"; btnApproveCN.Visible = false; btnRejectCN.Visible = false;
            }
            else
            {
                lblStatus.Text = "Error: cannot approve the Change Notice";
            }
        }

        /// <summary>
        /// Works like approval but with outcome "rejected". On failure the buttons stay visible, so
        /// the user can try again.
        /// </summary>
        protected void btnRejectCN_Click(object sender, EventArgs e)
        {
            deRuntime wfRuntime = new deRuntime(clsConfig.workflowConnectString, clsConfig.workflowUserID);
            //complete the task as rejected
            if (wfRuntime.completeTask(sTaskID, "rejected", ""))
            {
                lblStatus.Text = "Change Notice has been rejected"; btnApproveCN.Visible = false; btnRejectCN.Visible = false;
            }
            else
            {
                lblStatus.Text = "Error: cannot reject the Change Notice";
            }
        }
    }
}
