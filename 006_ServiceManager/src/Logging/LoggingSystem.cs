/*
 * Three values, with Default as 0, the value an unassigned field of this type holds.
 */
namespace ServiceManager.Logging
{
    public enum LoggingSystem
    {
        Default,
        Log4Net,
        Telemetry
    }
}
