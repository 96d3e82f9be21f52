/*
 * A validation exception built on UserInterfaceException. Each public constructor passes through
 * to a base overload that sets IsUIReady to true, and none of them sets Title.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Shared;

namespace SaaS.WebUI.Exceptions
{
    [Serializable]
    public class UserInputValidationException : UserInterfaceException
    {
        public UserInputValidationException(ExceptionMessage message)
            : base(message)
        {
        }

        public UserInputValidationException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected UserInputValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
