/*
 * Pairs a field name with an integer position index.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationFieldOrder
    {
        public int Index { get; set; }
        public string FieldName { get; set; }
    }
}
