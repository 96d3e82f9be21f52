/*
 * Serializable metadata request: a session cookie, data flags (an empty set rather than null by
 * default) and a compaction switch.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.MetadataServices
{
    [Serializable]
    public class MetadataRequest
    {
        public string SessionCookie { get; set; }

        public HashSet<string> DataFlags { get; set; } = new HashSet<string>();

        public bool ToCompact { get; set; }
    }
}
