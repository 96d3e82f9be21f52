/*
 * Four values numbered 0 to 3 in declaration order, with Application as the default.
 */
namespace ServiceManager.Logging
{
    public enum LoggingCategory
    {
        Application,
        Security,
        Audit,
        Performance
    }
}
