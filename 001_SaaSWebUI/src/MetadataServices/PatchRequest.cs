/*
 * Serializable patch request: a session cookie, the patch as XML, a backup switch, data flags
 * (empty by default rather than null) and an operation flag.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace SaaS.WebUI.MetadataServices
{
    [Serializable]
    public class PatchRequest
    {
        public string SessionCookie { get; set; }

        public XElement Patch { get; set; }

        public bool BackupDatabase { get; set; }

        public HashSet<string> DataFlags { get; set; } = new HashSet<string>();

        public string OpFlag { get; set; }
    }
}
