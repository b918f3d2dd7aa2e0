/*
 * Static accessors that read configuration on every call. They supply the change notice database
 * connection, the workflow connection, the workflow user id and the change notice definition name.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;

namespace ChangeNoticeTracking
{
    public class clsConfig
    {
        public static string appConnectString
        {
            // If no connection string with this name is configured, the indexer returns null and
            // this line throws a NullReferenceException.
            get { return ConfigurationManager.ConnectionStrings["cnConnectString"].ConnectionString; }
        }
        public static string workflowConnectString
        {
            get { return ConfigurationManager.ConnectionStrings["connectString"].ConnectionString; }
        }
        public static string workflowUserID
        {
            // AppSettings returns null when the key is absent, so callers can receive null.
            get { return ConfigurationManager.AppSettings["wfUserID"]; }
        }
        public static string cnDefinition
        {
            get { return ConfigurationManager.AppSettings["CNDefinition"]; }
        }
    }
}
