using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;


namespace DataLayer.Exceptions
{
    /// <summary>
    /// Data Layer Base exception 
    /// </summary>
    /// <remarks>Introduction to data layer exceptions - used in metadata and elsewhere</remarks>
    [Serializable]
    public sealed class DataLayerException : ExceptionBase
    {
        public DataLayerException()
        {
        }

        public DataLayerException(ExceptionMessage message)
            : base(message)
        {
        }

        public DataLayerException(ExceptionMessage message, Exception inner)
            : base(message, inner)
        {
        }

        private DataLayerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
