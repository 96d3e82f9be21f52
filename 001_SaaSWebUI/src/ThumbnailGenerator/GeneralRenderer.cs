/*
 * Turns a byte array back into a thumbnail markup object with the binary formatter. The bytes must
 * hold a serialized object of that type, or the cast fails with an exception.
 */
namespace SaaS.WebUI.ThumbnailGenerator
{
    using System.IO;
    using System.Web;

    public partial class GeneralRenderer : BaseRenderer
    {
        private SaaS.Shared.Thumbnails.ThumbMarkup GetThumbMarkup(byte[] bin)
        {
            SaaS.Shared.Thumbnails.ThumbMarkup markup;
            using (MemoryStream ms = new MemoryStream(bin))
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf
                        = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                markup = (SaaS.Shared.Thumbnails.ThumbMarkup)bf.Deserialize(ms);
            }
            return markup;
        }
    }
}
