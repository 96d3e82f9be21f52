/*
 * Json.NET target for a gateway session: its id, state and optional start and end times.
 */
using System;

namespace RemoteControl
{
    public class NtrSession
    {
        public string SessionId { get; set; }

        public NtrSessionState State { get; set; }

        public DateTime? StartDateTime { get; set; }

        public DateTime? EndDateTime { get; set; }
    }
}
