/*
 * Serializable request to run one action: session and tenant, business object and action ids, a
 * context id, prompt answers, action parameters and the record data to save, keyed by string.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.Shared;

namespace SaaS.WebUI.Action
{
    [Serializable]
    public class ExecuteActionRequest
    {
        public string SessionKey { get; set; }

        public string TenantId { get; set; }

        public string BusObId { get; set; }

        public string ActionId { get; set; }

        public string ContextId { get; set; }

        public List<PromptData> PromptData { get; set; }

        public ActionParams ActionParams { get; set; }

        public SerializableDictionary<string, SaveDataItem> Data { get; set; }
    }
}
