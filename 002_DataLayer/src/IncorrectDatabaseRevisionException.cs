using SaaS.Exceptions;
using SaaS.Shared;
using System;
using System.Runtime.Serialization;
using ServiceManager.Logging;

namespace DataLayer
{
  /// <summary>
  /// Exception that is thrown when the current DB revision does not equal to expected one
  /// </summary>
  [Serializable]
  public sealed class IncorrectDatabaseRevisionException : ExceptionBase
  {
    private static readonly LogAccess _logger = new LogAccess();

    public int DatabaseRevision;
    public int ExpectedRevision;
    public string TenantId;

    public IncorrectDatabaseRevisionException() { }

    public IncorrectDatabaseRevisionException(ExceptionMessage message) : base(message) { }

    public IncorrectDatabaseRevisionException(ExceptionMessage message, Exception innerException) : base(message, innerException) { }

    private IncorrectDatabaseRevisionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
  }
}
