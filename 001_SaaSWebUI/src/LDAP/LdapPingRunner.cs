/*
 * Runs a background task that keeps calling the LdapPing web service on this host, waiting a
 * configured number of minutes before each call. It keeps going until the cancellation token
 * source passed to the constructor is cancelled.
 */
using ServiceManager.AppServer.WebReference;
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace SaaS.WebUI.src.LDAP
{
    public class LdapPingRunner
    {
        private const int DefaultPingDelay = 5;
        private const string LdapPingDelayKey = "LdapPingDelay";

        private CancellationTokenSource CancellationTokenSource { get; set; }

        public LdapPingRunner(CancellationTokenSource cancellationTokenSource)
        {
            CancellationTokenSource = cancellationTokenSource;
        }

        public void Start()
        {
            int pingDelay;

            string svcUrl = String.Format("{0}://{1}{2}",
                                          (Global.UseHttpsForAppServerCommunication ? "https" : "http"),
                                          "localhost",
                                          System.Web.VirtualPathUtility.ToAbsolute("~/services/LdapPing.asmx"));

            // A missing or non-numeric LdapPingDelay app setting falls back to 5 minutes.
            if (!int.TryParse(ConfigurationManager.AppSettings[LdapPingDelayKey], out pingDelay))
            {
                pingDelay = DefaultPingDelay;
            }

            // The token only stops the task from starting if cancellation has already been
            // requested; after that, the loop's own check ends it.
            Task.Factory.StartNew(() =>
            {
                do
                {
                    // The delay is in minutes, so the default is 5 × 60 × 1000 = 300000 ms.
                    // Because the sleep comes first, the first ping happens one full delay after
                    // Start, and stopping can take up to one more delay.
                    Thread.Sleep(pingDelay * 60 * 1000);
                    try
                    {
                        var pingService = new LdapPing(svcUrl, string.Empty);
                        pingService.Ping();
                    }
                    catch (Exception)
                    {
                        // A failed ping is retried after the next delay.
                    }
                } while (!CancellationTokenSource.IsCancellationRequested);
            }, CancellationTokenSource.Token);


        }

    }
}
