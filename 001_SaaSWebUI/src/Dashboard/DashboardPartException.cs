/*
 * Exception for dashboard part failures, derived from ExceptionBase; its constructors pass an
 * optional ExceptionMessage and inner exception to the base, and the protected one supports
 * runtime serialization.
 */
using System;
using System.Runtime.Serialization;

namespace SaaS.WebUI.Dashboard
{
    [Serializable]
    public class DashboardPartException : SaaS.Exceptions.ExceptionBase
    {
        public DashboardPartException()
        {
        }

        public DashboardPartException(SaaS.Shared.ExceptionMessage message) : base(message)
        {
        }

        public DashboardPartException(SaaS.Shared.ExceptionMessage message, Exception inner) : base(message, inner)
        {
        }

        protected DashboardPartException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
