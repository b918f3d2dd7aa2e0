using welraLia.valtaLio;
using welraLia.deDataAccess;
using System;
using System.Data.OleDb;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Resources;

namespace ChangeNoticeTracking
{
    public partial class NewCN : System.Web.UI.Page
    {
        //one new cn number at a time, so that two users submitting together do not read the same maximum
        private static readonly object m_cnNumberLock = new object();

        /// <summary>
        /// Created-on time and user are set only on first load, so a postback keeps the values
        /// shown when the form opened.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                //some initializations
                lblCreatedOn.Text = DateTime.Now.ToString();
                lblCreatedBy.Text = clsConfig.workflowUserID;
            }     
        }

        /// <summary>
        /// Returns one more than the highest stored cn number, e.g. a max of 41 gives 42. An empty
        /// table gives 0, and so does a max that cannot be parsed as a long.
        /// </summary>
        private long getNextCNNumber()
        {
            //connect to the app database
            clsDataAccess db = new clsDataAccess(clsConfig.appConnectString);
            //create and execute the find max
            String sMaxNumber = db.GetScalarValue("SELECT MAX(cnNumber) FROM cnDATA").ToString();
            long cnNumber = 0;
            //close the connection
            db.Disconnect();
            //check if the db retuned null
            if (String.IsNullOrWhiteSpace(sMaxNumber))
            {
                //set it to 0, its the first number being entered
                return cnNumber;
            }
            else
            {
                //result is not null, increment cnNumber by 1, if something bad happens, lets retunr 0
                try
                {
                    cnNumber = long.Parse(sMaxNumber);
                    return ++cnNumber;
                }
                catch (Exception)
                {
                    return cnNumber;
                }
            }
        }

        /// <summary>
        /// Name and description must both be non-blank; the first blank one sets the status and
        /// nothing is written.
        /// </summary>
        protected void btnCreateCN_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrWhiteSpace(txtName.Text))
            {
                lblStatus.Text = "Enter a valid change notice name!";
                return;
            }
            if (String.IsNullOrWhiteSpace(txtDesc.Text))
            {
                lblStatus.Text = "Enter a valid change notice description!";
                return;
            }
            long cnNumber;
            //connect to the db            
            clsDataAccess db = new clsDataAccess(clsConfig.appConnectString);
            //format query            
            string sqlQuery = "INSERT INTO cnData VALUES('{0}', '{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}')";
            bool bCreated;
            // The insert stays inside the lock too: releasing it after reading the max would let
            // another request read the same max before this row exists.
            lock (m_cnNumberLock)
            {
                //we need to create a new cn, firstly a new cn number
                cnNumber = getNextCNNumber();
                // Quotes in user text are doubled so they stay literal inside the quoted SQL
                // values. Values go in table column order: new Guid, number, name, description,
                // status "Submitted", then two time and user pairs, both now and the workflow
                // user.
                sqlQuery = String.Format(sqlQuery, Guid.NewGuid().ToString(), cnNumber, txtName.Text.Replace("'", "''"), txtDesc.Text.Replace("'", "''"), "Submitted", DateTime.Now, clsConfig.workflowUserID, DateTime.Now, clsConfig.workflowUserID);
                //exectue query
                bCreated = db.NonQuery(sqlQuery);
            }
            // The form is cleared only after the row exists, so a failed insert leaves the typed
            // text for another try.
            if (bCreated)
            {
                //all, has gone well, clear the form
                txtName.Text = ""; txtDesc.Text = "";
                //submit the workflow
                deDesign wfDesign = new deDesign(clsConfig.workflowConnectString, clsConfig.workflowUserID);
                //workflow is the design object
                deDefinition wfDef = wfDesign.getDefUsingName(clsConfig.cnDefinition);
                // The workflow gets the cn number as text under CNID, and the instance is named CN
                // plus the number, e.g. CN42.
                Hashtable wfData = new Hashtable();
                wfData["CNID"] = cnNumber.ToString();
                //create an instance 
                deInstance wfInstance = wfDef.createInstance("CN" + cnNumber);
                //run the instance
                bool bRetVal = wfInstance.execute(wfData);
                // The cnData row stays even when workflow submission fails; the status reports
                // either outcome with the number.
                if (bRetVal)
                {
                    //everything when well, change the status message
                    lblStatus.Text = String.Format("CN #: {0} created successfully and submitted to workflow...", cnNumber);
                }
                else
                {
                    //workflow submission failed, change the status message
                    lblStatus.Text = String.Format("CN #: {0} created successfully and failed to submit to workflow...", cnNumber);
                }
            }
            else
            {
                lblStatus.Text = "Failed to create the Change Notice";
            }
            //close the connection
            db.Disconnect();
        }
    }
}
