/*
 * Re-exposes SubSystemID.AppServer under this class as a compile-time constant.
 */
namespace ServiceManager.Logging
{
    public static class SubSystemIDHelper
    {
        public const SubSystemID AppServer = SubSystemID.AppServer;
    }
}
