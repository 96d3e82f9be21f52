/*
 * Emits a JavaScript statement that assigns the thumbnail markup of the requested id to the
 * variable thumbMarkup, serialized as JSON. The id comes from the request, and its stored markup
 * bytes are read and turned into a ThumbMarkup by GetThumbMarkup.
 */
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
                // A missing or empty id throws an exception with no message.
                throw new Exception();
            }

            SaaS.Shared.Thumbnails.ThumbMarkup markup = GetThumbMarkup(LoadMarkup(id));
            return string.Format("var thumbMarkup = {0};", new JavaScriptSerializer().Serialize(markup));
        }

        private byte[] LoadMarkup(string id)
        {
            // the markup that the thumbnail utility stored with the picture (its areas of the rendered page)
            using (DataLayer.IConnection connection = new DataLayer.Connection(SessionContext))
            {
                byte[] markup = controllers.ThumbnailManager.ReadThumbMarkup(id, connection);
                // A null result means no markup is stored for the id, which throws a translated
                // "not found" message naming the id.
                if (markup == null)
                {
                    throw new Exception(S._S("Thumbnail {0} not found", id));
                }
                return markup;
            }
        }
    }
}
