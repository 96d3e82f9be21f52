/*
 * Response shape listing service request template summaries, with status and failure reason.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.Services
{
    public class OBTATECGetTemplatesResponse
    {
        public string status{ get; set; }
        public string exceptionReason{ get; set; }
        public List<OBTATECServiceReqTemplateListItem> srtList { get; set; }
    }
}
