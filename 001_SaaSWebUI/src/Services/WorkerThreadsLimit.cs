/*
 * Reports thread pool figures as text with a Busy or Free verdict, and has a method that only
 * blocks its request thread.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Services;

namespace SaaS.WebUI.Services
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class WorkerThreadsLimit : System.Web.Services.WebService
    {

        [WebMethod]
        public string GetServerStatus(string callId)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            int availableWorkers, availableIO;
            
            System.Threading.ThreadPool.GetAvailableThreads(out availableWorkers, out availableIO);
            sb.AppendFormat("AvailableThreads: {0}", availableWorkers);
            int availableThreadsWorkers = availableWorkers;
            sb.Append(Environment.NewLine);

            // availableWorkers is reused for each pool query, so the earlier available count was
            // saved in availableThreadsWorkers first.
            System.Threading.ThreadPool.GetMinThreads(out availableWorkers, out availableIO);
            sb.AppendFormat("MinThreads: {0}", availableWorkers);
            int minThreads = availableWorkers;
            sb.Append(Environment.NewLine);
            
            System.Threading.ThreadPool.GetMaxThreads(out availableWorkers, out availableIO);
            sb.AppendFormat("MaxThreads: {0}", availableWorkers);
            int maxThreads = availableWorkers;
            sb.Append(Environment.NewLine);

            // Busy when threads in use plus a quarter of the minimum exceed the minimum. With min
            // 8 and max 100, 95 available gives 5 + 2 = 7, so Free. 90 available gives 10 + 2 =
            // 12, so Busy.
            sb.AppendFormat("Server status: {0}", (maxThreads - availableThreadsWorkers + minThreads/4 > minThreads)? "Busy": "Free");

            return sb.ToString();
        }

        [WebMethod]
        public void CallResetNotification()
        {
            // Holds the calling thread for the whole sleep, and the request completes only
            // afterwards.
            System.Threading.Thread.Sleep(600000);//10 minutes
        }
    }
}
