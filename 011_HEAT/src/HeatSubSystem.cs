/*
 * Exposes a compile-time constant, Core, set to the logging SubSystemID.SYSTEM value.
 */
using ServiceManager.Logging;

namespace HEAT
{
    public static class HeatSubSystem
    {
        public const SubSystemID Core = SubSystemID.SYSTEM;
    }
}
