/*
 * A simple string key and value pair with settable properties.
 */
namespace SaaS.WebUI.Common.BO
{
    public class GroupData
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
