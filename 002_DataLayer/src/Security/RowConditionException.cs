/*
 * Serializable exception with no members of its own; each constructor passes its message, inner
 * exception or serialization data straight to ExceptionBase.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Security
{

    [Serializable]
    public class RowConditionException : ExceptionBase
    {

        public RowConditionException() { }

        public RowConditionException(ExceptionMessage message) : base(message) { }

        public RowConditionException(ExceptionMessage message, System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Needed so a [Serializable] exception can be rebuilt during deserialization.
        /// </summary>
        public RowConditionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

}
