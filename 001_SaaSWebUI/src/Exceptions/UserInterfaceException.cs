/*
 * An exception that the interface can show. Every public constructor sets IsUIReady to true; the
 * serialization constructor leaves it to the base.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace SaaS.WebUI.Exceptions
{
    [Serializable]
    public class UserInterfaceException : ExceptionBase
    {
        public UserInterfaceException()
        {
            IsUIReady = true;
        }

        public UserInterfaceException(ExceptionMessage message)
            : base(message)
        {
            IsUIReady = true;
        }

        public UserInterfaceException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        {
            IsUIReady = true;
        }

        /// <summary>
        /// Only this overload sets Title; the other constructors leave it null unless it is
        /// assigned later.
        /// </summary>
        public UserInterfaceException(ExceptionMessage message, string title)
            : base(message)
        {
            IsUIReady = true;
            Title = title;
        }

        /// <summary>
        /// A plain settable property, so a handler can still add or change the title after the
        /// exception is constructed.
        /// </summary>
        public string Title { get; set; }

        protected UserInterfaceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
