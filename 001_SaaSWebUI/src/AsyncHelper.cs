/*
 * Runs a delegate on a thread-pool thread without waiting for it. FireAndForget packs the delegate
 * and its arguments into an info object and queues invoker, which unpacks them and calls the
 * delegate late-bound.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace SaaS.WebUI
{
    public class AsyncHelper
    {
        public static void FireAndForget(Delegate d, params object[] args)
        {
            ThreadPool.QueueUserWorkItem(invoker, new info(d, args));
        }

        private static void invoker(object o)
        {
            try
            {
                info inf = (info)o;
                inf.target.DynamicInvoke(inf.arguments);
            }
            catch (Exception ex)
            {
                // Caught here because an exception left unhandled on a thread-pool thread would
                // end the process.
                Trace.WriteLine(ex.ToString());
            }
        }

        private class info
        {
            internal readonly Delegate target;
            internal readonly object[] arguments;

            internal info(Delegate d, object[] args)
            {
                target = d;
                arguments = args;
            }
        }

    }
}
