/*
 * Collects per-thread timing totals for named code blocks and writes them to the log as one debug
 * entry. A caller starts a block with TimeBlockBegin and ends it with TimeBlockEnd, which adds its
 * milliseconds under the block name. DumpTimeBlocksToLog then writes that thread's totals and
 * clears them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DataLayer;
using ServiceManager.Logging;

namespace SaaS.WebUI.LogHelper
{
    public class LogDataCollector
    {
        /// <summary>
        /// ThreadStatic gives each thread its own dictionary. It starts null on every thread and is
        /// created on first use by AddCall or DumpTimeBlocksToLog.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<String, CallDataEntry> CallDataCollection = null;

        public static void InitializeCollection()
        {
            CallDataCollection = new Dictionary<String, CallDataEntry>();
        }

        public static LogHelperBlockTimer TimeBlockBegin(ISessionContext session, string blockName)
        {
            var ourBlock = new LogHelperBlockTimer(session, blockName);

            return ourBlock;
        }

        public static void TimeBlockEnd(LogHelperBlockTimer lt)
        {
            // Timing is ended before BlockMS is read and added to the totals.
            lt.EndTiming();
            AddCall(lt.BlockName, lt.BlockMS);
        }

        public static void DumpTimeBlocksToLog()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Timing dump:");

            if (CallDataCollection == null) InitializeCollection();

            foreach (var curEntry in CallDataCollection.Values)
            {
                // TotalCalls is at least 1 for every stored entry, because AddCall increments it
                // right after creating one. For example, 3 calls totalling 250 ms give an average
                // of 83.3 ms.
                var averageCallTime = (double)curEntry.TotalMS / (double)curEntry.TotalCalls;

                var ourLogLine = $"  {curEntry.CallName} - {curEntry.TotalCalls:0} total calls, {curEntry.TotalMS:0}ms total, average {averageCallTime:0.0}ms per call.";

                sb.AppendLine(ourLogLine);
            }

            var ourLogger = new LogAccess();
            ourLogger.LogDebug((SubSystemID)97, new LoggingContext("SystemLog"), sb.ToString());
            // Clearing the collection makes the next dump cover only calls recorded after this
            // one.
            CallDataCollection = null;
        }

        public static void AddCall(string callName, int callMS)
        {
            if (CallDataCollection == null) InitializeCollection();

            // Keys use the default ordinal, case-sensitive string comparer, so names that differ
            // only in case are counted separately.
            CallDataEntry curEntry = null;
            if (CallDataCollection.ContainsKey(callName))
            {
                curEntry = CallDataCollection[callName];
            }
            else
            {
                curEntry = new CallDataEntry(callName);
                CallDataCollection.Add(callName, curEntry);
            }

            curEntry.TotalCalls += 1;
            curEntry.TotalMS += callMS;
        }
    }

    public class CallDataEntry
    {
        public CallDataEntry(string callName)
        {
            CallName = callName;
            TotalMS = 0;
            TotalCalls = 0;
        }

        public string CallName { get; set; }
        public int TotalMS { get; set; }
        public int TotalCalls { get; set; }
    }
}
