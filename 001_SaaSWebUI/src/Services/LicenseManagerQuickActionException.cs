/*
 * Exception that the license manager service throws and logs when a quick action fails, such as a
 * catalog import, graph verification or purchase-data import. Its constructors only pass their
 * arguments to ExceptionBase.
 */
using System;
using System.Runtime.Serialization;

using SaaS.Exceptions;
using SaaS.Shared;

namespace SaaS.WebUI.Services
{
    [Serializable]
    public class LicenseManagerQuickActionException : ExceptionBase
    {
        public LicenseManagerQuickActionException() : base()
        {
        }

        public LicenseManagerQuickActionException(ExceptionMessage message) : base(message)
        {
        }

        public LicenseManagerQuickActionException(ExceptionMessage message, Exception inner) : base(message, inner)
        {
        }

        protected LicenseManagerQuickActionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
