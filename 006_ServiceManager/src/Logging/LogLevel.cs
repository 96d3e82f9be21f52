/*
 * Levels rise from ALL 0 to OFF 6, and the mixed-case names are aliases sharing those numbers.
 */
namespace ServiceManager.Logging
{
    public enum LogLevel
    {
        ALL = 0,
        DEBUG = 1,
        INFO = 2,
        WARN = 3,
        ERROR = 4,
        FATAL = 5,
        OFF = 6,
        Debug = DEBUG,
        Info = INFO,
        Warning = WARN,
        Error = ERROR,
        Fatal = FATAL
    }
}
