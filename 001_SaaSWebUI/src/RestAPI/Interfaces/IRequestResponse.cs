/*
 * Read-only view of a result's status and message, which RequestResponse implements with setters.
 */
namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IRequestResponse
    {
        string status { get; }

        string message { get; }
    }
}
