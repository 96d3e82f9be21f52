/*
 * Contract for a type that gives a text summary of its result.
 */
namespace SaaS.WebUI.Webhooks.Interfaces
{
    public interface IResultSummariser
    {
        string GetResultSummary();
    }
}
