/*
 * Sealed exception carrying an ExceptionMessage, with an optional inner exception, through
 * ExceptionBase. Its serialization constructor is private, which the runtime can still call when
 * deserializing.
 */
using SaaS.Exceptions;
using SaaS.Shared;
using System;
using System.Runtime.Serialization;

namespace SaaS.ComponentConfigDefinition
{
    [Serializable]
    public sealed class ActionException : ExceptionBase
    {
        public ActionException() : base() { }
        public ActionException(ExceptionMessage message) :base(message) { }
        public ActionException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }
        private ActionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
