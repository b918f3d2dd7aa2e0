using System;
using System.Configuration;
using System.Threading;

namespace welraLia.valtaLio
{
    /// <summary>
    /// The engine service: runs the queued engine alerts and the published events, one of each
    /// per pass, a few seconds apart, until the process is stopped.
    /// </summary>
    public class deEngineService
    {
        public static void Main(string[] args)
        {
            string sConnectString = ConfigurationManager.ConnectionStrings["connectString"].ConnectionString;
            string sUserID = ConfigurationManager.AppSettings["wfUserID"];
            int iPollSeconds = int.Parse(ConfigurationManager.AppSettings["pollSeconds"]);

            Console.WriteLine("welraLia engine service started, polling every {0}s", iPollSeconds);
            while (true)
            {
                try
                {
                    runOnce(sConnectString, sUserID);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                Thread.Sleep(iPollSeconds * 1000);
            }
        }

        /// <summary>
        /// One pass: the next engine alert, then the next published event.
        /// </summary>
        public static void runOnce(string sConnectString, string sUserID)
        {
            new deRuntime(sConnectString, sUserID).runEngine();
            new deEventServiceBus(sConnectString, sUserID).runEventEngine();
        }
    }
}
