/*
 * Five values numbered 0 to 4, so Debug here is 0, unlike LogLevel.Debug.
 */
namespace ServiceManager.Logging
{
    public enum LogCategory
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
