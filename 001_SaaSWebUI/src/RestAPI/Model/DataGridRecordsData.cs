using System.Collections.Generic;

namespace SaaS.WebUI.RestAPI.Model
{
    public class DataGridRecordsData
    {
        public string languageCode { get; set; }
        public string languageDisplayName { get; set; }
        public string businessObjectID { get; set; }
        public string requestType { get; set; }
        public string FileName { get; set; }
        public string languageFileDescription { get; set; }
        public List<Records> updatedLangFileData { get; set; }
    }
}
