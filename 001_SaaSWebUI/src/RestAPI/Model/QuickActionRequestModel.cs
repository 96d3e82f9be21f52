using System.Collections.Generic;
using DataLayer;
using SaaS.Shared;

namespace SaaS.WebUI.RestAPI.Model
{
    public class QuickActionRequestModel
    {
        public string ActionId { get; set; }
        public bool ShouldSave { get; set; }
        public ActionParams ActionParams { get; set; }
        public List<PromptData> PromptParams { get; set; }
        public SerializableDictionary<string, SaveDataItem> data { get; set; }
    }
}
