/*
 * An Option with no value that also holds the exception explaining why; ToString gives that
 * exception's message, or empty when the exception is null.
 */
using System;

namespace SaaS.Shared
{
    public class Exceptional<T> : Option<T>
    {
        public Exceptional(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public override bool HasValue => false;

        public override string ToString()
        {
            return Exception?.Message ?? string.Empty;
        }
    }
}
