/*
 * Runs a metadata database upgrade for the Default application on a background thread and exposes
 * its progress through one static report. Start resets the report, then launches the thread. The
 * upgrade's progress callback replaces RevisionInfo, and the thread records the final state, log
 * and exception. GetReport returns a copy. Every read and write of the report takes a lock on the
 * report object.
 */
using System;
using System.Threading;

using SystemTableUpgrade;
using SaaS.WebUI.Context;
using DataLayer;

namespace SaaS.WebUI.Maintenance
{
    // Implements metadata conversion functionality.
    internal static class MetaDataUpgrade
    {
        // Web application ID.
        private const string ApplicationId = "Default";

        // Actual test report.
        private static readonly MetaDataUpgradeReport Report = new MetaDataUpgradeReport();

        /// <summary>
        /// Returns as soon as the thread starts. Callers poll GetReport to learn the outcome.
        /// </summary>
        public static void Start()
        {
            // Clears the previous run's results so a poll right after Start shows Progress with no
            // stale log or error.
            lock (Report)
            {
                Report.State = MetaDataUpgradeState.Progress;
                Report.Exception = null;
                Report.Log = null;
                Report.RevisionInfo = null;
            }

            // Called by the upgrade as it advances. Each call stores a new revision object instead
            // of changing the old one, so clones handed out earlier keep the values they had when
            // copied.
            Action<int,int,int> reporter = 
                (from, to, current) => { lock (Report) { Report.RevisionInfo = new MetaDataUpgradeRevisionInfo { From = from, To = to, Current = current }; } } ;

            // Everything on the thread, including building the session context, is inside the try.
            // A failure there is recorded in the report instead of being lost on the background
            // thread.
            new Thread(() =>
                {
                    var writer = new System.IO.StringWriter();
                    var success = false;
                    Exception exception = null;
                    try
                    {
                        var _context = ContextConverter.Convert(System.Web.HttpContext.Current);
                        var context = new SessionContext(Management.ManagementInstance.AuthenticateAPI(ApplicationId, false), _context);
                        using (var connection = new Connection(context))
                            success = Upgrade.UpgradeDB(ApplicationId, connection, writer, false, reporter, SystemTableUpgradeTask.CreatePatchLog);
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    // Written as one locked block, so a reader never sees a final state with the
                    // previous log or exception.
                    lock (Report)
                    {
                        Report.State = success ? MetaDataUpgradeState.Succeeded : MetaDataUpgradeState.Failed;
                        // The writer's output is kept only on failure. A successful run leaves Log
                        // null.
                        Report.Log = success ? null : writer.ToString();
                        Report.Exception = exception.ToMetaDataUpgradeServiceException();
                    }
                }).Start();
        }

        /// <summary>
        /// Copies under the lock, so the caller gets a consistent snapshot that later updates do
        /// not change.
        /// </summary>
        public static MetaDataUpgradeReport GetReport()
        {
            lock (Report)
            {
                return Report.Clone();
            }
        }
    }
}
