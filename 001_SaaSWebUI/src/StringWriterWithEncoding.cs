/*
 * A StringWriter that reports a caller-chosen encoding instead of the default UTF-16, so writers
 * such as XmlWriter declare that encoding.
 */
using System.IO;
using System.Text;

namespace SaaS.WebUI
{
    public class StringWriterWithEncoding : StringWriter
    {
        private readonly Encoding _encoding;

        public StringWriterWithEncoding(Encoding encoding)
        {
            _encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return _encoding; }
        }
    }
}
