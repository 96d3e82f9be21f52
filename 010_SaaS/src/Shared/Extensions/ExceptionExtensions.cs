/*
 * Walks exception chains: it flattens the whole tree, including every branch of an
 * AggregateException, joins distinct messages along the InnerException line, and finds an error
 * code along that same line.
 */
using System;
using System.Collections.Generic;

namespace SaaS.Shared.Extensions
{
    public static class ExceptionExtensions
    {
        public static IEnumerable<Exception> GetNestedExceptions(this Exception exception)
        {
            if (exception == null)
                yield break;
            yield return exception;
            // A plain exception contributes its single InnerException, which may be null; the
            // recursive call then yields nothing for it.
            var inner = exception is AggregateException aggregate ? aggregate.InnerExceptions : (IEnumerable<Exception>)new[] { exception.InnerException };
            foreach (var ex in inner)
            {
                foreach (var nested in GetNestedExceptions(ex))
                    yield return nested;
            }
        }

        public static string GetNestedMessages(this Exception exception)
        {
            var messages = new List<string>();
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                // A repeated message, as when a wrapper copies its inner message, appears only
                // once, and order runs from outer to inner; AggregateException branches other than
                // InnerException are not visited here.
                if (!string.IsNullOrEmpty(ex.Message) && !messages.Contains(ex.Message))
                {
                    messages.Add(ex.Message);
                }
            }
            return string.Join(" ", messages);
        }

        public static string GetErrorCode(this Exception exception)
        {
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                // Any public ErrorCode property is read by reflection, so exception types need no
                // shared base; a Data entry under the same key is checked next.
                var property = ex.GetType().GetProperty("ErrorCode");
                var value = property?.GetValue(ex, null);
                if (value != null && !string.IsNullOrEmpty(value.ToString()))
                {
                    return value.ToString();
                }
                if (ex.Data.Contains("ErrorCode") && ex.Data["ErrorCode"] != null)
                {
                    return ex.Data["ErrorCode"].ToString();
                }
            }
            // When no code is found, the outermost HResult is formatted as eight hex digits, e.g.
            // -2146233088 becomes 0x80131500.
            return exception == null ? string.Empty : "0x" + exception.HResult.ToString("X8");
        }
    }
}
