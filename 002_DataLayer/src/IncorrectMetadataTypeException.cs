using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer
{
  /// <summary>
  /// Exception that is thrown when entity from DB does not correspond to ladder type
  /// </summary>
  [Serializable]
  public sealed class IncorrectMetadataTypeException : ExceptionBase
  {
    public IncorrectMetadataTypeException() { }

    public IncorrectMetadataTypeException(ExceptionMessage message) : base(message) { }

    public IncorrectMetadataTypeException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }

    private IncorrectMetadataTypeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
  }
}
