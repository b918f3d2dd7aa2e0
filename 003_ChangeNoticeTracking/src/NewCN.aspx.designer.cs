namespace ChangeNoticeTracking
{
    public partial class NewCN
    {
        protected global::System.Web.UI.WebControls.TextBox txtName;
        protected global::System.Web.UI.WebControls.TextBox txtDesc;
        protected global::System.Web.UI.WebControls.Label lblCNStatus;
        protected global::System.Web.UI.WebControls.Label lblCreatedOn;
        protected global::System.Web.UI.WebControls.Label lblCreatedBy;
        protected global::System.Web.UI.WebControls.Button btnCreateCN;
        protected global::System.Web.UI.WebControls.Label lblStatus;
    }
}
