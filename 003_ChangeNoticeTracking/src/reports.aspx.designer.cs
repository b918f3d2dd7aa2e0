namespace ChangeNoticeTracking
{
    public partial class reports
    {
        protected global::System.Web.UI.WebControls.GridView gdvTasks;
    }
}
