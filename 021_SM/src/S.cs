/*
 * Forwards to the matching methods of DataLayer.S. It uses the format-only overload when args is
 * null or empty and the overload with arguments otherwise.
 */
using SaaS.Shared;

namespace SM
{
    public static class S
    {
        public static string _S(string format, params object[] args)
        {
            return args == null || args.Length == 0 ? DataLayer.S._S(format) : DataLayer.S._S(format, args);
        }

        public static ExceptionMessage _E(string format, params object[] args)
        {
            return args == null || args.Length == 0 ? DataLayer.S._E(format) : DataLayer.S._E(format, args);
        }
    }
}
