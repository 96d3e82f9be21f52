/*
 * Exposes the integer value of SubSystemID.AUTHENTICATION as a compile-time constant where an int
 * is needed.
 */
namespace ServiceManager.Logging
{
    public static class LoggingConstants
    {
        public const int LoginSubsystem = (int)SubSystemID.AUTHENTICATION;
    }
}
