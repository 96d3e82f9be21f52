using System.Linq;
using System.Xml;
using System.Xml.Linq;

using Newtonsoft.Json;

using SaaS.StandardizedMetadata;

namespace DataLayer.StoredValues.Requests
{
    /// <summary>
    /// This class implements methods to deserialize stored value requests from their xml representations
    /// </summary>
    public static class StoredValueRequestExtensions
    {
        /// <summary>
        /// This method deserializes an instance of <see cref="CreateStoredValueRequest"/> from its xml representation.
        /// </summary>
        /// <param name="request">Xml representation of <see cref="CreateStoredValueRequest"/></param>
        /// <returns><see cref="CreateStoredValueRequest"/> instance</returns>
        public static CreateStoredValueRequest ToCreateStoredValueRequest(this XElement request)
        {
            return SanitiseRequest(JsonConvert.DeserializeObject<CreateStoredValueRequest>(JsonConvert.SerializeXmlNode(new XmlDocument().ReadNode(request.CreateReader()), Newtonsoft.Json.Formatting.Indented, true))) as CreateStoredValueRequest;
        }

        /// <summary>
        /// This method deserializes an instance of <see cref="UpdateStoredValueRequest"/> from its xml representation.
        /// </summary>
        /// <param name="request">Xml representation of <see cref="UpdateStoredValueRequest"/></param>
        /// <param name="sv">Current stored value, used for the fields the request leaves out</param>
        /// <returns><see cref="UpdateStoredValueRequest"/> instance</returns>
        public static UpdateStoredValueRequest ToUpdateStoredValueRequest(this XElement request,
            Definition.StoredValue sv)
        {
            if (sv is null) return null;

            UpdateStoredValueRequest usvr = new()
            {
                RecId = request.Id(),
                Name = request.Descendants("Name").FirstOrDefault()?.Descendants("Second").FirstOrDefault()?.Value ??
                       sv.Name,
                Type = request.Descendants("Type").FirstOrDefault()?.Descendants("Second").FirstOrDefault()?.Value ??
                       sv.Type,
                Value = request.Descendants("Value").FirstOrDefault()?.Descendants("Second").FirstOrDefault()
                            ?.Value ?? sv.Value,
                Description = request.Descendants("Description").FirstOrDefault()?.Descendants("Second")
                                  .FirstOrDefault()?.Value ?? sv.Description
            };

            return SanitiseRequest(usvr) as UpdateStoredValueRequest;
        }

        private static IStoredValueRequest SanitiseRequest(IStoredValueRequest request)
        {
            if (request.Value?.Equals("DbNull", System.StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                request.Value = null;
            }

            if (request.Name?.Equals("DbNull", System.StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                request.Name = null;
            }

            if (request.Description?.Equals("DbNull", System.StringComparison.InvariantCultureIgnoreCase) ?? false)
            {
                request.Description = null;
            }

            return request;
        }
    }
}
