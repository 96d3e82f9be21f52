/*
 * Defines the web-service contracts for a metadata provider identity check: a pass or fail result,
 * and a serializable copy of an exception chain. The extension converts a .NET Exception into that
 * copy, turning each inner exception the same way.
 */
using System;

namespace SaaS.WebUI.Maintenance
{
    // Metadata provider identity validation result type.
    [Serializable]
    public sealed class MetaDataProviderIdentityValidation
    {
        /// <summary>
        /// True only when the validator confirmed the identity. It stays false when an exception
        /// was captured.
        /// </summary>
        public bool IsSucceeded;

        /// <summary>
        /// Null when validation ran without throwing.
        /// </summary>
        public MetaDataProviderIdentityServiceException Exception;
    }

    // HEAT.BusinessLayer.Exception.BusinessException analogue for intercommunication over webservice.
    [Serializable]
    public sealed class MetaDataProviderIdentityServiceException
    {
        public string TypeName;

        public string Helplink;

        public MetaDataProviderIdentityServiceException InnerException;

        public string Message;

        public string Source;

        public string StackTrace;

        public string TargetSite;
    }

    internal static class MetaDataProviderIdentityServiceExtensions
    {
        /// <summary>
        /// Recursive: each inner exception becomes a nested contract object, ending when
        /// InnerException is null.
        /// </summary>
        public static MetaDataProviderIdentityServiceException ToMetaDataProviderIdentityServiceException(this Exception exception)
        {
            if (exception == null) return null;
            return new MetaDataProviderIdentityServiceException
                {
                    TypeName = exception.GetType().Name,
                    Helplink = ToString(exception.HelpLink),
                    InnerException = ToMetaDataProviderIdentityServiceException(exception.InnerException),
                    Message = ToString(exception.Message),
                    Source = ToString(exception.Source),
                    StackTrace = ToString(exception.StackTrace),
                    TargetSite = ToString(exception.TargetSite),
                };
        }

        /// <summary>
        /// Guards against null before calling ToString.
        /// </summary>
        private static string ToString(object source)
        {
            return source == null ? null : source.ToString();
        }
    }
}
