/*
 * Starts a stopwatch on construction. TotalMS reads the elapsed milliseconds, which grow until
 * EndTiming stops the watch and then stay fixed.
 */
using System.Diagnostics;

namespace ServiceManager.Logging
{
    public class LogTimerHelper
    {
        private readonly Stopwatch _stopwatch;

        public LogTimerHelper(string operationName)
        {
            OperationName = operationName;
            _stopwatch = Stopwatch.StartNew();
        }

        public string OperationName { get; }

        public long TotalMS
        {
            get { return _stopwatch.ElapsedMilliseconds; }
        }

        public void EndTiming()
        {
            _stopwatch.Stop();
        }
    }
}
