/*
 * Extension-method forms of TransactionalResult's static helpers, so a code can be set on or read
 * from any exception, e.g. ex.SetTransactionalCode(TransactionalCode.NotFound).
 */
using System;

namespace SaaS.StandardizedMetadata
{
    public static class TransactionalResultExtensions
    {
        public static void SetTransactionalCode(this Exception exception, TransactionalCode transactionalCode)
        {
            TransactionalResult.SetTransactionalCode(exception, transactionalCode);
        }

        public static string GetTransactionalCode(this Exception exception)
        {
            return TransactionalResult.GetTransactionalCode(exception);
        }
    }
}
