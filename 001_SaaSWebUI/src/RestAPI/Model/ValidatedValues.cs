/*
 * Pairs a value with its label, both held as untyped objects.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public class ValidatedValues
    {
        public object value { get; set; }
        public object Label { get; set; }
    }
}
