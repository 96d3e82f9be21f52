/*
 * Sealed exception type whose four constructors all pass their arguments straight to
 * ExceptionBase, including the serialization constructor used when an instance is deserialized.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Shared;
using SaaS.Exceptions;
namespace SaaS.WebUI.AdminUI.Controllers
{
    [Serializable]
    public sealed class CompositeTableException : ExceptionBase
    {
        public CompositeTableException() : base() { }
        public CompositeTableException(ExceptionMessage message) : base(message) { }
        public CompositeTableException(ExceptionMessage message, Exception innerException): base(message, innerException) { }
        public CompositeTableException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
