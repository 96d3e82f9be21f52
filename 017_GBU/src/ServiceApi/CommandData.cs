/*
 * Describes one create or update request: the target object, the ObjectId for updates, field
 * values as text, links and the field order. Every collection starts out empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace GBU.ServiceApi
{
    [Serializable]
    public class CommandData
    {
        public string TargetObjectName { get; set; }

        public string ObjectId { get; set; }

        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();

        public List<CommandLink> Links { get; set; } = new List<CommandLink>();

        public List<CommandFieldOrder> FieldsOrder { get; set; } = new List<CommandFieldOrder>();
    }
}
