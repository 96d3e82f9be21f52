namespace SaaS.WebUI.ThumbnailGenerator
{
    using System;
    using System.Web.Script.Serialization;

    public partial class GeneralRenderer
    {
        public override string IncludeDefinitions()
        {
            string id = Request["id"];
            if (string.IsNullOrEmpty(id))
            {
                throw new Exception();
            }

            SaaS.Shared.Thumbnails.ThumbMarkup markup = GetThumbMarkup(LoadMarkup(id));
            return string.Format("var thumbMarkup = {0};", new JavaScriptSerializer().Serialize(markup));
        }

        private static byte[] LoadMarkup(string id)
        {
            throw new NotImplementedException();
        }
    }
}
