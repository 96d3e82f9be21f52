/*
 * HttpContent that serializes a value to indented JSON in memory as soon as it is constructed, so
 * the body is fixed and its length is known before sending.
 */
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public class JsonContent : HttpContent
    {
        private readonly MemoryStream _Stream = new MemoryStream();

        public JsonContent(object value)
        {
            Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var jw = new JsonTextWriter(new StreamWriter(_Stream)) { Formatting = Formatting.Indented };
            var serializer = new JsonSerializer();

            serializer.Serialize(jw, value);
            jw.Flush();
            // Rewinds the buffer so that SerializeToStreamAsync copies from the start of the JSON.
            _Stream.Position = 0;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return _Stream.CopyToAsync(stream);
        }

        /// <summary>
        /// Always reports the buffered length, which lets the framework send a Content-Length
        /// header.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _Stream.Length;
            return true;
        }
    }
}
