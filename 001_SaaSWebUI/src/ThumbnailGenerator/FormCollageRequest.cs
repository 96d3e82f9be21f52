/*
 * Reads numbered pairs of form names and table references from the POST body, or else the query
 * string. Each pair becomes a Form thumbnail request, and reading stops at the first gap in the
 * numbering.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Collections.Generic;
    using System.Web;

    public class FormCollageRequest
    {
        private const string
            baseFormName = "FormName",
            baseTableRef = "TableRef";

        public CollageLayout layout;

        public List<ThumbGeneratorRequest> formsRequests = new List<ThumbGeneratorRequest>();

        public FormCollageRequest(HttpRequest request)
        {
            System.Collections.Specialized.NameValueCollection req;
            if (request.RequestType == "POST")
            {
                req = request.Form;
            }
            else
            {
                req = request.QueryString;
            }

            // Numbering starts at 1. If FormName1, TableRef1, FormName2 and TableRef2 are present
            // but FormName3 is not, exactly two requests are built.
            int fieldCounter = 1;
            String currFormKey = baseFormName + fieldCounter,
                   currRefKey = baseTableRef + fieldCounter;

            // Both keys of a pair must be present. If either one is missing, the loop ends and any
            // higher-numbered pairs are ignored.
            while (req[currFormKey] != null && req[currRefKey] != null)
            {
                ThumbGeneratorRequest currRequest = new ThumbGeneratorRequest() { FormName = req[currFormKey].ToString(), TableRef = req[currRefKey].ToString(), type = ThumbGeneratorRequestType.Form };
                this.formsRequests.Add(currRequest);

                fieldCounter++;
                currFormKey = baseFormName + fieldCounter;
                currRefKey = baseTableRef + fieldCounter;
            }
        }
    }
}
