/*
 * Exception raised with a plain string message, which is passed unchanged to ExceptionBase.
 */
using SaaS.Exceptions;

namespace DataLayer.Exceptions
{
    public class GoToRecordException : ExceptionBase
    {
        public GoToRecordException(string message) : base(message)
        {
        }
    }
}
