/*
 * Outcome of a SearchAPI index call: Status is Succeeded or Failed, and Message carries the
 * detail.
 */
namespace ServiceManager.ElasticSearch
{
    public class ElasticSearchOperationResult
    {
        public const string Succeeded = "Succeeded";
        public const string Failed = "Failed";

        public string Status { get; set; }

        public string Message { get; set; }
    }
}
