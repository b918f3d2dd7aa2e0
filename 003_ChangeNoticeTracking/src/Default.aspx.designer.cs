namespace ChangeNoticeTracking
{
    public partial class _Default
    {
        protected global::System.Web.UI.WebControls.GridView gdvCns;
    }
}
