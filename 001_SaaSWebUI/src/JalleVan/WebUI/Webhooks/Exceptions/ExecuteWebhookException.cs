/*
 * Error type thrown by the webhook factory and helper, with or without an inner exception.
 */
using System;

namespace JalleVan.WebUI.Webhooks.Exceptions
{
    public class ExecuteWebhookException : Exception
    {
        public ExecuteWebhookException(string message) : base(message)
        {
        }

        public ExecuteWebhookException(string message, Exception innerException): base(message, innerException)
        {
        }
    }
}
