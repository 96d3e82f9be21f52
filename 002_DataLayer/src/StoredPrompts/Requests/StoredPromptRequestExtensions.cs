/*
 * Turns V8 XML stored prompt requests into request objects and maps the text "DbNull" in the name,
 * details and default value to null. A create request goes from XML to JSON to an object. An
 * update request reads selected elements and falls back to the stored record for any element the
 * XML leaves out.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using DataLayer.StoredPrompts.Definition;
using SaaS.StandardizedMetadata;

namespace DataLayer.StoredPrompts.Requests
{
    public static class StoredPromptRequestExtensions
    {
        /// <summary>
        /// Converts the V8 XML create request to its JSON representation.
        /// </summary>
        /// <param name="request">V8 XML create request.</param>
        /// <returns>JSON representation of create request.</returns>
        public static CreateStoredPromptRequest ToCreateStoredPromptRequest(this XElement request)
        {
            // ReadNode copies the XElement into an XmlNode that Json.NET can serialize; the final
            // true omits the root element, so the JSON properties are the root's children.
            string jsonStr= JsonConvert.SerializeXmlNode(new XmlDocument().ReadNode(request.CreateReader()), Newtonsoft.Json.Formatting.Indented, true);

            CreateStoredPromptRequest createStoredPromptRequest= JsonConvert.DeserializeObject<CreateStoredPromptRequest>(jsonStr);

            // The as cast succeeds because SanitiseRequest returns the same instance it received.
            return SanitiseRequest(createStoredPromptRequest) as CreateStoredPromptRequest;
        }

        /// <summary>
        /// Converts the V8 XML update request to its JSON representation.
        /// </summary>
        /// <param name="request">V8 XML update request.</param>
        /// <param name="sp">StoredPrompt object from the database.</param>
        /// <returns>JSON representation of update request.</returns>
        public static UpdateStoredPromptRequest ToUpdateStoredPromptRequest(this XElement request, StoredPrompt sp)
        {
            // Without a stored record there is nothing to fall back on, so null is returned before
            // the XML is read.
            if (sp == null)
            {
                return null;
            }

            // Each of the five strings takes the text of the first Second element inside the first
            // matching element; for example, <PromptName><Second>New</Second></PromptName> gives
            // "New". A missing element keeps sp's value, and the other properties stay at their
            // defaults.
            UpdateStoredPromptRequest updateStoredPromptRequest = new UpdateStoredPromptRequest
            {
                RecId = request.Id(),
                PromptName = request.Descendants("PromptName").FirstOrDefault()?.Descendants("Second").FirstOrDefault()?.Value ??
                                sp.PromptName,
                PromptType = request.Descendants("PromptType").FirstOrDefault()?.Descendants("Second").FirstOrDefault()?.Value ??
                                sp.PromptType,
                Association = request.Descendants("Association").FirstOrDefault()?.Descendants("Second").FirstOrDefault()?.Value ??
                                sp.Association,
                DefaultValue = request.Descendants("DefaultValue").FirstOrDefault()?.Descendants("Second").FirstOrDefault()?.Value ??
                                sp.DefaultValue,
                PromptDetails = request.Descendants("PromptDetails").FirstOrDefault()?.Descendants("Second").FirstOrDefault()?.Value ??
                                sp.PromptDetails
            };

            return SanitiseRequest(updateStoredPromptRequest) as UpdateStoredPromptRequest;
        }

        private static IStoredPromptRequest SanitiseRequest(IStoredPromptRequest request)
        {
            // The comparison ignores case, so "dbnull" or "DBNULL" also clears the value; a null
            // value stays null through the ?? false.
            if (request.DefaultValue?.Equals("DbNull", System.StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                request.DefaultValue = null;
            }

            if (request.PromptName?.Equals("DbNull", System.StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                request.PromptName = null;
            }

            if (request.PromptDetails?.Equals("DbNull", System.StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                request.PromptDetails = null;
            }

            return request;
        }
    }
}
