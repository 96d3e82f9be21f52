using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;


namespace DataLayer.Exceptions
{
    /// <summary>
    /// Metadata exception
    /// </summary>
    /// <remarks>Metadata exception that would correct by redefine metadata using
    /// control panel or other administration tool.</remarks>
    [Serializable]
    public sealed class MetadataException : ExceptionBase
    {
        public MetadataException()
        {
        }

        public MetadataException(ExceptionMessage message)
            : base(message)
        {
        }

        public MetadataException(ExceptionMessage message, Exception inner)
            : base(message, inner)
        {
        }

        private MetadataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
