/*
 * Stores an ExceptionSeverity in an exception's Data dictionary under one shared key and reads it
 * back. GetSeverity walks from the outer exception through each InnerException and returns the
 * first stored severity, so a value on an outer exception hides one on an inner exception. When it
 * finds none, or gets a null exception, it returns Error and sets isDefault. SetSeverity
 * overwrites any earlier value, ignores null and returns the same instance so calls can be
 * chained.
 */
using System;

namespace DataLayer
{
    public static class ExceptionSeverityExtensions
    {
        public const string SeverityKey = "ExceptionSeverity";

        public static ExceptionSeverity GetSeverity(this Exception exception, out bool isDefault)
        {
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (ex.Data.Contains(SeverityKey) && ex.Data[SeverityKey] is ExceptionSeverity severity)
                {
                    isDefault = false;
                    return severity;
                }
            }

            isDefault = true;
            return ExceptionSeverity.Error;
        }

        public static T SetSeverity<T>(this T exception, ExceptionSeverity severity) where T : Exception
        {
            if (exception != null)
                exception.Data[SeverityKey] = severity;
            return exception;
        }
    }
}
