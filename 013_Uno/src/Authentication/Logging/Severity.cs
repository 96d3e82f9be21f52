/*
 * Log levels ordered by rising weight, from Debug 0 to Error 3.
 */
namespace Uno.Authentication.Logging
{
    public enum Severity
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
