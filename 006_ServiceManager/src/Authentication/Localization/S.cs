/*
 * Forwards localized string and exception-message requests to DataLayer.S.
 */
using SaaS.Shared;

namespace ServiceManager.Authentication.Localization
{
    public static class S
    {
        public static string _S(string format, params object[] args)
        {
            // With null or no args it calls the one-argument overload; otherwise it passes the
            // args through to the formatting overload.
            return args == null || args.Length == 0 ? global::DataLayer.S._S(format) : global::DataLayer.S._S(format, args);
        }

        public static ExceptionMessage _E(string format, params object[] args)
        {
            return args == null || args.Length == 0 ? global::DataLayer.S._E(format) : global::DataLayer.S._E(format, args);
        }
    }
}
