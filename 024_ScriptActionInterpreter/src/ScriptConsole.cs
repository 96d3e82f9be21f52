/*
 * Keeps script messages in memory in the order they arrive and also sends each one to a shared
 * LogAccess, through LogDebug for log and LogError for error, each with a new LoggingContext.
 * Messages is a read-only view of the live list, so it also shows messages added later.
 */
using System.Collections.Generic;
using ServiceManager.Logging;

namespace ScriptActionInterpreter
{
    public class ScriptConsole
    {
        private static readonly LogAccess _logger = new LogAccess();
        private readonly List<string> _messages = new List<string>();

        public IReadOnlyList<string> Messages
        {
            get { return _messages; }
        }

        public void log(string message)
        {
            _messages.Add(message);
            _logger.LogDebug(SubSystemID.ACTION, new LoggingContext(), message);
        }

        public void error(string message)
        {
            _messages.Add(message);
            _logger.LogError(SubSystemID.ACTION, new LoggingContext(), message);
        }
    }
}
