/*
 * Encodes text by an option name matched exactly against the uppercase StringEncodingOptions
 * constants: Base64 of the UTF-8 bytes, backslash escapes for line breaks or quotes, or doubled
 * quotes. An option that matches none of them returns the text unchanged.
 */
namespace DataLayer.Expressions.TextFunctions
{
    internal class EncodeStringFunction : BaseEncodeStringFunction
    {
        public override string Name => "EncodeString";

        protected override string EncodeOrDecode(string text, string encodingOption)
        {
            switch (encodingOption)
            {
                case StringEncodingOptions.Base64:
                    return EncodeToBase64(text);
                case StringEncodingOptions.BackslashCrlf:
                    // Each character is escaped on its own, so a CRLF pair becomes the four
                    // characters \r\n.
                    return text.Replace("\n", "\\n").Replace("\r", "\\r");
                case StringEncodingOptions.BackslashQuote:
                    return text.Replace("\"", "\\\"");
                case StringEncodingOptions.DoubleQuote:
                    return text.Replace("\"", "\"\"");
            }

            return text;
        }

        private static string EncodeToBase64(string text)
        {
            var data = System.Text.Encoding.UTF8.GetBytes(text);
            return System.Convert.ToBase64String(data);
        }
    }
}
