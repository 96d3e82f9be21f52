/*
 * Hands the outcome of an asynchronous InitC2TRequest call to its completion handler: Result reads
 * the int in slot 0 of the results array and Token the string in slot 1, each after rethrowing any
 * failure or cancellation.
 */
using System;
using System.ComponentModel;

namespace SaaS.WebUI.IPCMServiceProxy
{
    public class InitC2TRequestCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;

        internal InitC2TRequestCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public int Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (int)results[0];
            }
        }

        public string Token
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (string)results[1];
            }
        }
    }
}
