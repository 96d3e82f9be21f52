/*
 * Carries one metadata validation result: where it was found (table, record ids, metadata type
 * names, batch mode) and what was reported (message, severity, message type).
 */
using System;

namespace SaaS.WebUI.MetadataValidation
{
    [Serializable()]
    public class MetadataValidatorMessage
    {
        /// <summary>
        /// These three are public fields, not properties; [Serializable] still includes them.
        /// </summary>
        public string RecId;
        public string _boRef;
        public string TableType;

        public string MetadataSubTypeName { get; set; }
        public string BORef { get; set; }

        public string TableName { get; set; }

        public string TableIdValue { get; set; }

        public string JsonIdValue { get; set; }

        public string Message { get; set; }

        public string Severity { get; set; }

        public string MessageType { get; set; }

        public string MetadataTypeName { get; set; }

        public string BatchModeName { get; set; }
    }
}
