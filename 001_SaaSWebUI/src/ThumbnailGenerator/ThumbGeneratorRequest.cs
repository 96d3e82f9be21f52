/*
 * Carries the names that identify what a thumbnail shows. The HTTP constructor reads them from the
 * POST body, or else the query string. Missing keys leave the string fields null, the type at its
 * default value, and TabNo at 0. The parameterless constructor serves the generators that build
 * requests directly from names.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Web;

    public class ThumbGeneratorRequest
    {
        public string workspaceName;
        public string TableRef;
        public ThumbGeneratorRequestType type;
        public string FormName;
        public string GridName;
        public string LayoutName;
        public string FormViewName;
        public string ListViewName;
        public int TabNo;

        public ThumbGeneratorRequest(HttpRequest request)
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
            if (req["Workspace"] != null)
            {
                workspaceName = req["Workspace"].ToString();
            }
            if (req["WType"] != null)
            {
                // Enum.Parse here is case-sensitive and throws on a value that is not a member
                // name, so a bad WType aborts construction of the request.
                type = (ThumbGeneratorRequestType)Enum.Parse(typeof(ThumbGeneratorRequestType), req["WType"].ToString());
            }
            if (req["TableRef"] != null)
            {
                TableRef = req["TableRef"].ToString();
            }
            if (req["FormName"] != null)
            {
                FormName = req["FormName"].ToString();
            }
            if (req["GridName"] != null)
            {
                GridName = req["GridName"].ToString();
            }
            if (req["LayoutName"] != null)
            {
                LayoutName = req["LayoutName"].ToString();
            }
            if (req["FormViewName"] != null)
            {
                FormViewName = req["FormViewName"].ToString();
            }            
            if (req["ListViewName"] != null)
            {
                ListViewName = req["ListViewName"].ToString();
            }
            if (req["TabNo"] != null)
            {
                var value = req["TabNo"].ToString();
                int tabNo = -1;
                // A non-numeric value such as "x" is ignored and TabNo keeps 0. The start value of
                // -1 never reaches the field.
                if (int.TryParse(value, out tabNo))
                {
                    TabNo = tabNo;
                }
            }
        }

        public ThumbGeneratorRequest()
        {
        }
    }
}
