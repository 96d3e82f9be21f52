/*
 * Sealed exception for malformed email addresses. It carries an ExceptionMessage, with an optional
 * inner exception, through the ExceptionBase constructors, and it has a public serialization
 * constructor.
 */
using SaaS.Exceptions;
using SaaS.Shared;
using System;
using System.Runtime.Serialization;

namespace DALSATIA.Email
{
    [Serializable]
    public sealed class EmailAddressFormatException : ExceptionBase
    {
        public EmailAddressFormatException() : base() { }

        public EmailAddressFormatException(ExceptionMessage message) : base(message) { }

        public EmailAddressFormatException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }

        public EmailAddressFormatException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
