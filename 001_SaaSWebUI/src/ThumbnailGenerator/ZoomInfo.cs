/*
 * Reads thumbnail sizing options from the POST body or the query string: a zoom type, maximum and
 * minimum width and height, a background string, and a zoom value. Every option is optional.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Web;

    public class ZoomInfo
    {
        public ZoomType ZoomType;
        public int MaxWidth;
        public int MaxHeight;
        public int MinWidth;
        public int MinHeight;
        public string Background;
        public int Zoom;
        public ZoomInfo(HttpRequest request)
        {
            // Set before parsing, so a request without ZoomType gets NoZoom.
            this.ZoomType = ZoomType.NoZoom;
            System.Collections.Specialized.NameValueCollection req;
            if (request.RequestType == "POST")
            {
                req = request.Form;
            }
            else
            {
                req = request.QueryString;
            }
            if (req["ZoomType"] != null)
            {
                // An unknown zoom type name throws, because Enum.Parse is given no fallback.
                this.ZoomType = (ZoomType)Enum.Parse(typeof(ZoomType), req["ZoomType"].ToString());
            }
            // temp is reused for every number, and a field is assigned only when parsing succeeds.
            // For example, MaxHeight "200" gives 200, while "abc" leaves 0.
            int temp;

            if (req["MaxHeight"] != null)
            {
                if (int.TryParse(req["MaxHeight"].ToString(), out temp))
                {
                    MaxHeight = temp;
                }
            }

            if (req["MaxWidth"] != null)
            {
                if (int.TryParse(req["MaxWidth"].ToString(), out temp))
                {
                    MaxWidth = temp;
                }
            }

            if (req["MinHeight"] != null)
            {
                if (int.TryParse(req["MinHeight"].ToString(), out temp))
                {
                    MinHeight = temp;
                }
            }

            if (req["MinWidth"] != null)
            {
                if (int.TryParse(req["MinWidth"].ToString(), out temp))
                {
                    MinWidth = temp;
                }
            }

            if (req["Background"] != null)
            {
                // The background is kept as raw text without any parsing.
                Background = req["Background"].ToString();
            }

            if (req["Zoom"] != null)
            {
                if (int.TryParse(req["Zoom"].ToString(), out temp))
                {
                    Zoom = temp;
                }
            }
        }
    }
}
