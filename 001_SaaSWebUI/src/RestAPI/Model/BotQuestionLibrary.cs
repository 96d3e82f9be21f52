using System;

namespace SaaS.WebUI.RestAPI.Model
{
    public class BotQuestionLibrary
    {
        public string FieldName { get; set; }

        public string CustomQuestion { get; set; }

        public DateTime? CreatedDateTime { get; set; }

        public string FieldType { get; set; }

        public string LinkObjectName { get; set; }

        public string LinkFieldName { get; set; }
    }
}
