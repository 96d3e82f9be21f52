/*
 * Carries one log entry from a client; ToString builds four CRLF-ended lines of sender, send time
 * in "G" format, message and user agent, leaving LogLevel out.
 */
using System;
using SaaS.Shared.Extensions;
namespace SaaS.WebUI.LoggingServices
{
    public class ClientLogEntry
    {
        public string LogLevel { get; set; }
        public string RawClientMessage { get; set; }
        public string From { get; set; }
        public DateTime Sent { get; set; }
        public string UserAgent { get; set; }

        public override string ToString()
        {
            return "From: {0}\r\nSent: {1}\r\nMessage: {2}\r\nUser Agent: {3}\r\n".F(From, Sent.ToString("G"), RawClientMessage, UserAgent);
        }
    }
}
