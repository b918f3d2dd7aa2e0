using welraLia.valtaLio;
using welraLia.deDataAccess;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Resources;

namespace ChangeNoticeTracking
{
    public partial class _Default : System.Web.UI.Page
    {
        /// <summary>
        /// Rebinds on every request, postbacks included, so the grid always shows the current
        /// cnData rows, newest created first.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            //Get a list of the current change requests 
            //firstly, we need to connect to the app_db
            clsDataAccess db = new clsDataAccess(clsConfig.appConnectString);
            //now create and excutre the sql query
            gdvCns.DataSource = db.GetDataTable("SELECT * FROM cnData ORDER BY cnCreatedOn DESC");
            gdvCns.DataBind();
            //colse the connection
            db.Disconnect();
        }
    }
}
