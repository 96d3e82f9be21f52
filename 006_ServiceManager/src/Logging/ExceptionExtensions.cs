/*
 * Stores the full name of a calling method, taken from the stack, in exception.Data under
 * TargetSiteKey and returns the same exception; a null exception gives null.
 */
using System;
using System.Diagnostics;

namespace ServiceManager.Logging
{
    public static class ExceptionExtensions
    {
        public const string TargetSiteKey = "ServiceManager.Logging.TargetSite";

        public static Exception SetTargetSite(this Exception exception, int skipFrames)
        {
            if (exception == null)
            {
                return null;
            }

            // The +1 skips this method's own frame, so skipFrames 0 records the direct caller.
            var method = new StackFrame(skipFrames + 1, false).GetMethod();
            if (method != null)
            {
                exception.Data[TargetSiteKey] = method.DeclaringType == null ? method.Name : method.DeclaringType.FullName + "." + method.Name;
            }

            return exception;
        }
    }
}
