/*
 * Serializable result of a session lookup. GetSessionDetails fills the record id, session id,
 * subject and start time, and the other members are set elsewhere.
 */
using System;

namespace SaaS.WebUI.RemoteControl.models
{
    [Serializable]
    public class RemoteControlSessionResult
    {
        public string SessionObjectRecId { get; set; }

        public string SessionId { get; set; }

        public string SessionSubject { get; set; }

        public DateTime? StartDateTime { get; set; }

        public bool SessionCreated { get; set; }

        public string ErrorMessage { get; set; }
    }
}
