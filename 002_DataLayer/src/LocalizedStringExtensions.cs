/*
 * Extension forms of S._S and S._E on a string; with no arguments, or a null array, the
 * argument-free overloads are called.
 */
using SaaS.Shared;

namespace DataLayer
{
    public static class LocalizedStringExtensions
    {
        public static string _S(this string str, params object[] args)
        {
            return args == null || args.Length == 0 ? S._S(str) : S._S(str, args);
        }

        public static ExceptionMessage _E(this string str, params object[] args)
        {
            return args == null || args.Length == 0 ? S._E(str) : S._E(str, args);
        }
    }
}
