using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Exceptions
{
    /// <summary>
    /// This is the exception for after the expression is validate and saved to database.
    /// e.g. When evaluate expression, different impact types, etc.
    /// The compile/validate steps should use ExpressionCompileException.
    /// </summary>
    [Serializable]
    public sealed class ExpressionException : ExceptionBase
    {
        public ExpressionException() { }
        public ExpressionException(ExceptionMessage message)
            : base(message)
        { }
        public ExpressionException(ExceptionMessage message, Exception innerException)
            : base(message, innerException)
        { }
        private ExpressionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
