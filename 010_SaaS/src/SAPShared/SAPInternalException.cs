/*
 * Exception for internal failures whose message can be returned to callers as a single IctError
 * through GetIctErrors.
 */
using System;
using System.Runtime.Serialization;

namespace SaaS.SAPShared
{
    [Serializable]
    public class SAPInternalException : Exception
    {
        public const string DefaultErrorCode = "SAP_INTERNAL_ERROR";

        public SAPInternalException(string message)
            : base(message)
        {
        }

        public SAPInternalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the [Serializable] exception be rebuilt from serialized data.
        /// </summary>
        protected SAPInternalException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Wraps the message as the only value of a single error whose code is DefaultErrorCode.
        /// </summary>
        public IctError[] GetIctErrors()
        {
            return new[]
            {
                new IctError
                {
                    ErrorCode = DefaultErrorCode,
                    Value = new[] { Message }
                }
            };
        }
    }
}
