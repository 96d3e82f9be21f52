/*
 * Pairs a field name with a message about that field.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class ValidationResponse
    {
        public string fieldName { get; set; }
        public string message { get; set; }
    }
}
