/*
 * Pairs a knowledge record's RecId with an error message for the caller.
 */
namespace SaaS.WebUI.Models
{
    public class KBResponse
    {
        public string RecId { get; set; }

        public string ErrorMessage { get; set; }
    }
}
