/*
 * Represents an error, warning or info outcome with a message and an optional code. The code comes
 * from an explicit string or enum value, or from the exception chain. SetTransactionalCode stores
 * the code in an exception's Data dictionary, and GetTransactionalCode returns the first one found
 * while walking inner exceptions. ToString combines type, code and message.
 */
using System;

namespace SaaS.StandardizedMetadata
{
    [Serializable]
    public class TransactionalResult
    {
        public const string TransactionalError = "Error";
        public const string TransactionalWarning = "Warning";
        public const string TransactionalInfo = "Info";

        /// <summary>
        /// Key in Exception.Data under which codes are stored and looked up.
        /// </summary>
        private const string TransactionalCodeKey = "TransactionalCode";

        private readonly string _message;
        private readonly string _transactionalCode;

        public TransactionalResult(string transactionalResultType, string message)
            : this(transactionalResultType, message, (string)null)
        {
        }

        public TransactionalResult(string transactionalResultType, Exception exception)
            : this(transactionalResultType, exception?.Message, exception)
        {
        }

        public TransactionalResult(string transactionalResultType, string message, Exception exception)
        {
            TransactionalResultType = transactionalResultType;
            _message = message;
            ExceptionInfo = exception;
            // Captured from the exception chain at construction; GetTransactionalCode() searches
            // the chain again if nothing was found then, so a code set later is still seen.
            _transactionalCode = GetTransactionalCode(exception);
        }

        /// <summary>
        /// The enum value is stored by name, e.g. TransactionalCode.NotFound becomes "NotFound".
        /// </summary>
        public TransactionalResult(string transactionalResultType, string message, TransactionalCode transactionalCode)
            : this(transactionalResultType, message, transactionalCode.ToString())
        {
        }

        public TransactionalResult(string transactionalResultType, string message, string transactionalCode)
        {
            TransactionalResultType = transactionalResultType;
            _message = message;
            _transactionalCode = transactionalCode;
        }

        public string TransactionalResultType { get; }

        public Exception ExceptionInfo { get; }

        public string Message => GetTransactionalMessage();

        public string GetTransactionalMessage()
        {
            // Prefers the explicit message, then the exception's message, and never returns null.
            return _message ?? ExceptionInfo?.Message ?? string.Empty;
        }

        public string GetTransactionalCode()
        {
            return _transactionalCode ?? GetTransactionalCode(ExceptionInfo) ?? string.Empty;
        }

        public static void SetTransactionalCode(Exception exception, TransactionalCode transactionalCode)
        {
            if (exception != null)
            {
                exception.Data[TransactionalCodeKey] = transactionalCode.ToString();
            }
        }

        public static string GetTransactionalCode(Exception exception)
        {
            // The outermost code wins: if both an exception and its inner exception carry one, the
            // outer one is returned.
            for (var current = exception; current != null; current = current.InnerException)
            {
                var code = current.Data[TransactionalCodeKey] as string;
                if (code != null)
                {
                    return code;
                }
            }

            return null;
        }

        public override string ToString()
        {
            var code = GetTransactionalCode();
            // For example, an Error with code NotFound and message "x" renders as "Error NotFound:
            // x"; without a code it renders as "Error: x".
            return string.IsNullOrEmpty(code)
                ? TransactionalResultType + ": " + GetTransactionalMessage()
                : TransactionalResultType + " " + code + ": " + GetTransactionalMessage();
        }
    }
}
