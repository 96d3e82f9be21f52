/*
 * Supplies the session key and the application id that PipelineManager sends with each service
 * call.
 */
namespace GBU
{
    public interface IGbuSessionContext
    {
        string ApplicationID { get; }

        string SessionKey { get; }
    }
}
