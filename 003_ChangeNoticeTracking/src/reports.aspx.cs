/*
 * Lists the workflow engine's open tasks in a grid as the configured workflow user. The query runs
 * on every load, postbacks included, so the grid always reflects the current tasks.
 */
using welraLia.valtaLio;
using welraLia.deDataAccess;
using System;
using System.Data;
using System.Data.OleDb;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ChangeNoticeTracking
{
    public partial class reports : System.Web.UI.Page
    {       
        protected void Page_Load(Object sender, EventArgs e)
        {            
            deRuntime wfRuntime = new deRuntime(clsConfig.workflowConnectString, clsConfig.workflowUserID);
            //read all open tasks
            DataTable dtTasks = wfRuntime.getOpenTasks();
            //bind it to the list of tasks
            gdvTasks.DataSource = dtTasks;
            // DataBind must come after DataSource is set; without it the grid renders no rows.
            gdvTasks.DataBind();
        }
    }
}
