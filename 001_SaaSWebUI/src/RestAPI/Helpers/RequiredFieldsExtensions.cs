using System.Collections.Generic;
using System.Linq;
using SaaS.WebUI.RestAPI.Interfaces;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public static class RequiredFieldsExtensions
    {
        /// <summary>
        /// "Success" when every required field is in the request with a non-empty value, otherwise "Error" naming the missing fields.
        /// </summary>
        public static IRequestResponse IsValidRequest(this string[] requiredFields, IDictionary<string, object> values)
        {
            var missing = (requiredFields ?? new string[0])
                .Where(f => values == null || !values.TryGetValue(f, out var v) || v == null || string.IsNullOrWhiteSpace(v.ToString()))
                .ToList();
            return missing.Count == 0
                ? new RequestResponse { status = "Success", message = string.Empty }
                : new RequestResponse { status = "Error", message = "Required fields are missing: " + string.Join(", ", missing) };
        }
    }
}
