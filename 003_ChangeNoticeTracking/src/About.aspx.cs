/*
 * Code-behind for the About page; its load handler does nothing.
 */
using System;

namespace ChangeNoticeTracking
{
    public partial class About : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e) { }
    }
}
