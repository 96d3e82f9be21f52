/*
 * Exception that carries tenant, session, incident, subsystem and error number alongside a message
 * built from the arguments.
 */
using System;
using System.Globalization;
using ServiceManager.Logging;

namespace ServiceManager.Platform.Shared.ExceptionHandling
{
    [Serializable]
    public class GenericException : Exception
    {
        public GenericException(string tenantId, string sessionId, object incidentId, SubSystemID subSystem, int errorNumber, string[] messageArguments)
            : base(BuildMessage(errorNumber, messageArguments))
        {
            TenantId = tenantId;
            SessionId = sessionId;
            // Any incident object is kept as its ToString text, and null stays null.
            IncidentId = incidentId == null ? null : incidentId.ToString();
            SubSystem = subSystem;
            // Stored as invariant-culture text, so 1234 gives "1234" with no group separator under
            // any culture.
            ErrorNumber = errorNumber.ToString(CultureInfo.InvariantCulture);
            // Null arguments become an empty array, so MessageArguments is never null.
            MessageArguments = messageArguments ?? new string[0];
        }

        public string TenantId { get; }

        public string SessionId { get; }

        public string IncidentId { get; }

        public SubSystemID SubSystem { get; }

        public string ErrorNumber { get; }

        public string[] MessageArguments { get; }

        private static string BuildMessage(int errorNumber, string[] messageArguments)
        {
            // With no arguments the message is, for example, "Error 42". Otherwise the arguments
            // are joined by spaces, so {"Disk","full"} gives "Disk full", and the number is left
            // out of the message.
            return messageArguments == null || messageArguments.Length == 0
                ? string.Format(CultureInfo.InvariantCulture, "Error {0}", errorNumber)
                : string.Join(" ", messageArguments);
        }
    }
}
