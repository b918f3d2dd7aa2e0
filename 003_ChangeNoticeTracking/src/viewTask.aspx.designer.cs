namespace ChangeNoticeTracking
{
    public partial class viewTask
    {
        protected global::System.Web.UI.WebControls.Label lblName;
        protected global::System.Web.UI.WebControls.Label lblDesc;
        protected global::System.Web.UI.WebControls.Label lblExpDate;
        protected global::System.Web.UI.WebControls.Label lblCNNumber;
        protected global::System.Web.UI.WebControls.Label lblCNName;
        protected global::System.Web.UI.WebControls.Label lblCNDesc;
        protected global::System.Web.UI.WebControls.Label lblCNStatus;
        protected global::System.Web.UI.WebControls.Label lblCNCreatedOn;
        protected global::System.Web.UI.WebControls.Label lblCNCreatedBy;
        protected global::System.Web.UI.WebControls.Button btnApproveCN;
        protected global::System.Web.UI.WebControls.Button btnRejectCN;
        protected global::System.Web.UI.WebControls.Label lblStatus;
    }
}
