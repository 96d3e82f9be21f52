/*
 * Hands the outcome of an asynchronous applications-list call to its completion handler: Result
 * reads the string array in slot 0 and Code the int in slot 1, each after rethrowing any failure
 * or cancellation.
 */
using System;
using System.ComponentModel;

namespace SaaS.WebUI.IPCMServiceProxy
{
    public class GetApplicationsListCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;

        internal GetApplicationsListCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public string[] Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (string[])results[0];
            }
        }

        public int Code
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (int)results[1];
            }
        }
    }
}
