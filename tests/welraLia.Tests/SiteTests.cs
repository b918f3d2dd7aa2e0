using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using welraLia.deDataAccess;
using Xunit;

namespace welraLia.Tests
{
    /// <summary>
    /// Brings the change notice site up for the tests with start-site.sh (idempotent; it returns
    /// when Default.aspx answers) and, if the site was not up before, stops it again afterwards,
    /// so that its engine service does not take the alerts of other test classes.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public readonly string BaseUrl;
        private readonly string m_root;
        private readonly bool m_wasUp;

        public SiteFixture()
        {
            // CodeBase: xunit may run a shadow copy of the assembly from a temp folder.
            m_root = Path.GetDirectoryName(new Uri(typeof(SiteFixture).Assembly.CodeBase).LocalPath);
            while (!File.Exists(Path.Combine(m_root, "welraLia.slnx")))
                m_root = Path.GetDirectoryName(m_root);
            string sPort = Regex.Match(File.ReadAllText(Path.Combine(m_root, "003_ChangeNoticeTracking/src/Web.config")),
                "key=\"sitePort\" value=\"(\\d+)\"").Groups[1].Value;
            BaseUrl = "http://127.0.0.1:" + sPort + "/";
            try
            {
                using (WebClient oClient = new WebClient()) oClient.DownloadString(BaseUrl + "Default.aspx");
                m_wasUp = true;
            }
            catch (WebException) { }
            Assert.True(startSite("") == 0, "start-site.sh failed:\n" + File.ReadAllText(Path.Combine(m_root, ".run/start-site.log")));
        }

        /// <summary>
        /// Runs start-site.sh; its output goes to a file, since the services it leaves running
        /// would hold a pipe open.
        /// </summary>
        private int startSite(string args)
        {
            ProcessStartInfo oStart = new ProcessStartInfo("bash",
                "-c \"mkdir -p .run && bash 003_ChangeNoticeTracking/start-site.sh " + args + " > .run/start-site.log 2>&1\"");
            oStart.WorkingDirectory = m_root;
            oStart.UseShellExecute = false;
            using (Process oProcess = Process.Start(oStart))
            {
                oProcess.WaitForExit();
                return oProcess.ExitCode;
            }
        }

        public void Dispose()
        {
            // The engine service first runs the alerts the tests queued, so that no other test's
            // runEngine pass picks them up.
            clsDataAccess oData = new clsDataAccess(testDb.connectString);
            for (int i = 0; i < 30 && Convert.ToString(oData.GetScalarValue("SELECT COUNT(*) FROM deEngineAlerts WHERE status='notStarted'")) != "0"; i++)
                Thread.Sleep(1000);
            oData.Disconnect();
            if (!m_wasUp) startSite("stop");
        }
    }

    public class SiteTests : IClassFixture<SiteFixture>
    {
        private readonly string m_baseUrl;

        public SiteTests(SiteFixture oSite)
        {
            m_baseUrl = oSite.BaseUrl;
        }

        private string get(string page)
        {
            using (WebClient oClient = new WebClient())
                return oClient.DownloadString(m_baseUrl + page);
        }

        /// <summary>
        /// A Web Forms postback: GETs the page, keeps its hidden inputs (__VIEWSTATE,
        /// __EVENTVALIDATION, ...) and POSTs them with the given "control=value" fields.
        /// </summary>
        private string post(string page, params string[] fields)
        {
            NameValueCollection oForm = new NameValueCollection();
            foreach (Match m in Regex.Matches(get(page), "<input type=\"hidden\" name=\"([^\"]+)\"[^>]*value=\"([^\"]*)\""))
                oForm[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
            foreach (string sField in fields)
                oForm["ctl00$MainContent$" + sField.Substring(0, sField.IndexOf('='))] = sField.Substring(sField.IndexOf('=') + 1);
            using (WebClient oClient = new WebClient())
                return Encoding.UTF8.GetString(oClient.UploadValues(m_baseUrl + page, oForm));
        }

        private static string label(string html, string id)
        {
            return WebUtility.HtmlDecode(Regex.Match(html, "id=\"ctl00_MainContent_" + id + "\"[^>]*>([^<]*)<").Groups[1].Value);
        }

        private string create(string name, string desc)
        {
            return label(post("NewCN.aspx", "txtName=" + name, "txtDesc=" + desc, "btnCreateCN=Create"), "lblStatus");
        }

        /// <summary>Creates a notice and returns its number.</summary>
        private string createSubmitted(string name)
        {
            Match m = Regex.Match(create(name, "Description of " + name), @"^CN #: (\d+) created successfully and submitted to workflow\.\.\.$");
            Assert.True(m.Success, "not submitted: " + name);
            return m.Groups[1].Value;
        }

        /// <summary>
        /// The deTaskID of the open task on reports.aspx whose routed item is the notice number,
        /// or null; the grid's columns come back upper-case from deRuntime.getOpenTasks.
        /// </summary>
        private string openTask(string cnNumber)
        {
            string sHtml = get("reports.aspx");
            var aHeaders = Regex.Matches(sHtml, "<th scope=\"col\">(.*?)</th>").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            int iRouted = aHeaders.IndexOf("DEROUTEDITEM");
            foreach (Match oRow in Regex.Matches(sHtml, "<tr>(.*?)</tr>", RegexOptions.Singleline))
            {
                var aCells = Regex.Matches(oRow.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                if (iRouted >= 0 && aCells.Count > iRouted && aCells[iRouted] == cnNumber)
                    return Regex.Match(aCells[0], "href=\"viewTask.aspx\\?taskID=([^\"]+)\"").Groups[1].Value;
            }
            return null;
        }

        /// <summary>Waits up to 30 s for the engine service to open the notice's task.</summary>
        private string waitForTask(string cnNumber)
        {
            for (DateTime dEnd = DateTime.Now.AddSeconds(30); DateTime.Now < dEnd; Thread.Sleep(1000))
            {
                string sTaskID = openTask(cnNumber);
                if (!string.IsNullOrEmpty(sTaskID)) return sTaskID;
            }
            throw new Exception("no open task for CN " + cnNumber + " on reports.aspx within 30 s");
        }

        private static string unique(string prefix)
        {
            return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [Fact]
        public void listShowsCreatedNotices()
        {
            string sName = unique("Listed"), sOther = unique("Also listed");
            createSubmitted(sName);
            createSubmitted(sOther);
            string sList = get("Default.aspx");
            Assert.Contains(sName, sList);
            Assert.Contains(sOther, sList);
        }

        [Fact]
        public void createWithEmptyNameIsRefused()
        {
            string sDesc = unique("Nameless");
            Assert.Equal("Enter a valid change notice name!", create("", sDesc));
            Assert.DoesNotContain(sDesc, get("Default.aspx"));
        }

        [Fact]
        public void createSubmitsToWorkflow()
        {
            Assert.Matches(@"^CN #: \d+ created successfully and submitted to workflow\.\.\.$", create(unique("Submitted"), "to the workflow"));
        }

        [Fact]
        public void openTaskShowsOnReports()
        {
            string sTaskID = waitForTask(createSubmitted(unique("Reported")));
            Assert.Contains("viewTask.aspx?taskID=" + sTaskID, get("reports.aspx"));
        }

        [Fact]
        public void viewTaskShowsTheNoticeAndApproveOrRejectFinishesTheTask()
        {
            string sApproveName = unique("Approved"), sRejectName = unique("Rejected");
            string sApproveCN = createSubmitted(sApproveName), sRejectCN = createSubmitted(sRejectName);
            string sApproveTask = waitForTask(sApproveCN), sRejectTask = waitForTask(sRejectCN);

            string sView = get("viewTask.aspx?taskID=" + sApproveTask);
            Assert.Equal(sApproveCN, label(sView, "lblCNNumber"));
            Assert.Equal(sApproveName, label(sView, "lblCNName"));
            Assert.Equal("Description of " + sApproveName, label(sView, "lblCNDesc"));

            Assert.Equal("Change Notice has been approved", label(post("viewTask.aspx?taskID=" + sApproveTask, "btnApproveCN=Approve"), "lblStatus"));
            Assert.Equal("Change Notice has been rejected", label(post("viewTask.aspx?taskID=" + sRejectTask, "btnRejectCN=Reject"), "lblStatus"));
            Assert.Null(openTask(sApproveCN));
            Assert.Null(openTask(sRejectCN));
        }
    }
}
