/*
 * Hands the int outcome of an asynchronous cancel-application call to its completion handler, read
 * from the first slot of the results array.
 */
using System;
using System.ComponentModel;

namespace SaaS.WebUI.IPCMServiceProxy
{
    public class CancelApplicationCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;

        internal CancelApplicationCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public int Result
        {
            get
            {
                // Throws here if the call failed or was cancelled.
                RaiseExceptionIfNecessary();
                return (int)results[0];
            }
        }
    }
}
