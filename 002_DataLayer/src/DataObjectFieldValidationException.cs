/*
 * Sealed exception with a plain string message; ExecuteAndCommit throws it when a save reports
 * validation errors.
 */
using SaaS.Exceptions;

namespace DataLayer
{
    public sealed class DataObjectFieldValidationException : ExceptionBase
    {
        public DataObjectFieldValidationException() { }
        public DataObjectFieldValidationException(string message) : base(message) { }
    }
}
