/*
 * Severity levels with explicit values, from Fatal at 0 up to Information at 3.
 */
namespace DataLayer
{
    public enum ExceptionSeverity
    {
        Fatal = 0,
        Error = 1,
        Warning = 2,
        Information = 3
    }
}
