/*
 * Collects the messages produced while parsing, each with a severity, and answers queries over
 * them. Error and ParseError both count as errors, so they alone decide Ok, HasErrors, Errors and
 * ComposeMessage, while Warning, Info and Simplification never make a status fail. Every Add
 * helper goes through the virtual AddMessage, so a subclass that overrides it sees every message,
 * including those copied from another status.
 */
using System.Collections.Generic;
using System.Linq;

namespace SaaS.Shared
{
    public class ParserStatus
    {
        public class ErrorMessage
        {
            public enum MessageSeverity
            {
                OK,
                Info,
                Simplification,
                Warning,
                ParseError,
                Error
            }

            public ErrorMessage(string message, MessageSeverity severity)
            {
                Message = message;
                Severity = severity;
            }

            public string Message { get; }

            public MessageSeverity Severity { get; }

            public string UnformattedMessage
            {
                // The regex removes anything shaped like a markup tag, e.g. "<b>x</b> missing"
                // becomes "x missing".
                get { return Message == null ? null : System.Text.RegularExpressions.Regex.Replace(Message, "<[^>]+>", string.Empty); }
            }

            public override string ToString()
            {
                return Message;
            }
        }

        /// <summary>
        /// Messages keep insertion order, and ToString and ComposeMessage follow that order when
        /// joining them with spaces.
        /// </summary>
        public IList<ErrorMessage> ErrorMessages { get; } = new List<ErrorMessage>();

        public bool IgnoreComments { get; set; } = true;

        public virtual bool AllowUndefinedFunctions { get; set; }

        /// <summary>
        /// Errors and Warnings are queries that run again on each enumeration, so they include
        /// messages added after the property was read.
        /// </summary>
        public IEnumerable<string> Errors => ErrorMessages.Where(IsError).Select(m => m.Message);

        public IEnumerable<string> Warnings => ErrorMessages.Where(m => m.Severity == ErrorMessage.MessageSeverity.Warning).Select(m => m.Message);

        public virtual void AddMessage(string message, ErrorMessage.MessageSeverity severity)
        {
            ErrorMessages.Add(new ErrorMessage(message, severity));
        }

        public void AddError(string message)
        {
            AddMessage(message, ErrorMessage.MessageSeverity.Error);
        }

        public void AddParseError(string message)
        {
            AddMessage(message, ErrorMessage.MessageSeverity.ParseError);
        }

        public void AddWarning(string message)
        {
            AddMessage(message, ErrorMessage.MessageSeverity.Warning);
        }

        public void AddInfo(string message)
        {
            AddMessage(message, ErrorMessage.MessageSeverity.Info);
        }

        public void AddSimplificationMessage(string message)
        {
            AddMessage(message, ErrorMessage.MessageSeverity.Simplification);
        }

        public bool Ok()
        {
            return !HasErrors();
        }

        public bool HasErrors()
        {
            return ErrorMessages.Any(IsError);
        }

        public bool HasParseErrors()
        {
            return ErrorMessages.Any(m => m.Severity == ErrorMessage.MessageSeverity.ParseError);
        }

        public void CopyMessagesFrom(ParserStatus other)
        {
            // Copying from itself is skipped because adding to the list while enumerating that
            // same list would throw.
            if (other == null || ReferenceEquals(other, this))
            {
                return;
            }

            foreach (var message in other.ErrorMessages)
            {
                AddMessage(message.Message, message.Severity);
            }
        }

        public bool HasWarnings()
        {
            return ErrorMessages.Any(m => m.Severity == ErrorMessage.MessageSeverity.Warning);
        }

        /// <summary>
        /// Only error-level messages are joined; for errors "a" and "b" and a warning "w", the
        /// result is "a b".
        /// </summary>
        public string ComposeMessage()
        {
            return string.Join(" ", ErrorMessages.Where(IsError).Select(m => m.Message));
        }

        public override string ToString()
        {
            // Unlike ComposeMessage, this joins messages of every severity.
            return string.Join(" ", ErrorMessages.Select(m => m.Message));
        }

        /// <summary>
        /// ParseError also counts as an error here, so HasParseErrors is a narrower test than
        /// HasErrors.
        /// </summary>
        private static bool IsError(ErrorMessage message)
        {
            return message.Severity == ErrorMessage.MessageSeverity.Error || message.Severity == ErrorMessage.MessageSeverity.ParseError;
        }
    }
}
