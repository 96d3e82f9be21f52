/*
 * Carries an error message in an internal and a localized form, plus a flag marking it as
 * localized; a plain string converts to it implicitly, which fills both forms.
 */
using System;

namespace SaaS.Shared
{
    [Serializable]
    public class ExceptionMessage
    {
        public ExceptionMessage()
        {
        }

        public ExceptionMessage(string message)
        {
            InternalMessage = message;
            LocalizedMessage = message;
        }

        public string InternalMessage { get; set; }

        public string LocalizedMessage { get; set; }

        public bool IsLocalized { get; set; }

        /// <summary>
        /// Returns the same instance so the call can be chained onto construction.
        /// </summary>
        public ExceptionMessage SetLocalized()
        {
            IsLocalized = true;
            return this;
        }

        public static implicit operator ExceptionMessage(string message)
        {
            // A null string stays null rather than becoming an empty message.
            return message == null ? null : new ExceptionMessage(message);
        }

        public override string ToString()
        {
            return LocalizedMessage ?? InternalMessage ?? string.Empty;
        }
    }
}
