/*
 * Builds an HTML page whose form POSTs hidden inputs to TargetUrl. A value is stored either as
 * literal text (URL-encoded, raw or Base64) or as a JavaScript expression assigned by script.
 * ToString emits the form, then the script assignments, then InlineScript, which by default
 * submits the form. Write sends this markup and can end the response.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace SaaS.WebUI.handlers.Sso.OIDC
{
    public class HttpPostForm
    {
        /// <summary>
        /// Names compare case-insensitively, so adding "State" after "state" makes Dictionary.Add
        /// throw ArgumentException.
        /// </summary>
        private readonly Dictionary<string, InputValue> values = new Dictionary<string, InputValue>(System.StringComparer.OrdinalIgnoreCase);
        private readonly bool passEmptyViewState;

        public HttpPostForm(string targetUrl) : this(targetUrl, false)
        {
        }

        public HttpPostForm(string targetUrl, bool passEmptyViewState)
        {
            TargetUrl = targetUrl;
            this.passEmptyViewState = passEmptyViewState;
            InlineScript = "<script>\r\nvar form = document.getElementById('postForm');\r\nform.submit();\r\n</script>";
        }

        public void AddValue(string name, string value, bool urlEncode = true)
        {
            // Encoding is skipped in multipart mode, so MultipartEncode must be set before
            // AddValue is called for it to take effect.
            var val = urlEncode && !MultipartEncode
                ? HttpUtility.UrlEncode(value)
                : value;
            AddValueInternal(name, val);
        }

        public void AddValue(string name, byte[] value)
        {
            // Bytes are sent as Base64 text. For example, {0x01, 0x02} becomes "AQI=".
            var val = System.Convert.ToBase64String(value);
            AddValueInternal(name, val);
        }

        private void AddValueInternal(string name, string v)
        {
            values.Add(name, new InputValue(v, false));
        }

        public void AddJsValue(string name, string jsBlockReturnsValue)
        {
            // The string is emitted unquoted as the right-hand side of a script assignment, so it
            // must be a valid JavaScript expression.
            values.Add(name, new InputValue(jsBlockReturnsValue, true));
        }

        public override string ToString()
        {
            var builder = new StringBuilder(1000);
            var js = new StringBuilder();

            builder.Append("<html><body>");

            if (!string.IsNullOrEmpty(HeaderScript))
                builder.AppendFormat("<head>{0}</head>", HeaderScript);

            builder.AppendFormat("<form id='postForm' action='{0}' method='POST'", TargetUrl);
            if (MultipartEncode)
                builder.AppendFormat(" enctype='multipart/form-data'");

            builder.Append(">");

            // An empty __VIEWSTATE field is emitted before all other inputs when the constructor
            // asked for it.
            if (passEmptyViewState)
            {
                builder.AppendLine("<input type='hidden' name='__VIEWSTATE' value='' />");
            }

            foreach (var kvp in values)
            {
                var name = kvp.Key;
                var value = kvp.Value;

                builder.AppendFormat("<input type='hidden' name='{0}' ", name);

                // JavaScript inputs get an id and no value attribute. The script emitted after the
                // form fills each value by that id before InlineScript runs.
                if (value.IsJavaScript)
                {
                    builder.AppendFormat("id='{0}'", name);
                    js.AppendLine($"document.getElementById('{name}').value = {value};");
                }
                else
                {
                    // Literal values are attribute-encoded, so "a'b" becomes "a&#39;b" and cannot
                    // end the single-quoted attribute.
                    builder.AppendFormat("value='{0}'", HttpUtility.HtmlAttributeEncode(value.ToString()));
                }

                builder.Append(" />");
            }
            builder.AppendLine("</form>");

            if (js.Length > 0)
            {
                builder.AppendLine("<script>");
                builder.AppendLine(js.ToString());
                builder.AppendLine("</script>");
            }

            // Appended last so the form and the assigned values exist when it runs. Replacing it
            // with empty text leaves the form unsubmitted unless HeaderScript submits it.
            builder.AppendLine(InlineScript);
            builder.AppendLine("</body></html>");

            return builder.ToString();
        }

        public void Write(HttpContext context, bool endResponse = true)
        {
            Write(new HttpContextWrapper(context), endResponse);
        }

        public void Write(HttpContextBase context, bool endResponse = true)
        {
            var htmlResponse = context.Response;
            htmlResponse.Output.Write(ToString());

            if (endResponse)
            {
                // Ends the response once the page is written, stopping further output.
                htmlResponse.End();
            }
        }

        public string TargetUrl { get; private set; }
        public string HeaderScript { get; set; }
        public string InlineScript { get; set; }
        public bool MultipartEncode { get; set; }
        /// <summary>
        /// Exposes the live dictionary, so any change made through it changes what ToString
        /// renders.
        /// </summary>
        public IDictionary<string, InputValue> Values => values;

        public class InputValue
        {
            public string Value;
            public bool IsJavaScript;

            public InputValue(string value, bool isJavaScript = false)
            {
                Value = value;
                IsJavaScript = isJavaScript;
            }

            public override string ToString()
            {
                return Value;
            }
        }
    }
}
