/*
 * Defines the data contracts a metadata upgrade reports over a web service: an overall report, the
 * revision progress inside it, and a serializable copy of an exception chain.
 * MetaDataUpgradeServiceExtensions copies a report and converts a .NET Exception, with its inner
 * exceptions, into the contract type so it can be sent to clients.
 */
using System;

namespace SaaS.WebUI.Maintenance
{
    // HEAT.BusinessLayer.Exception.BusinessException analogue for intercommunication over webservice.
    [Serializable]
    public sealed class MetaDataUpgradeServiceException
    {
        public string TypeName;

        public string Helplink;

        public MetaDataUpgradeServiceException InnerException;

        public string Message;

        public string Source;

        public string StackTrace;

        public string TargetSite;
    }

    // Metadata conversion state report.
    [Serializable]
    public sealed class MetaDataUpgradeReport
    {
        public MetaDataUpgradeState State;

        public string Log;

        public MetaDataUpgradeServiceException Exception;

        public MetaDataUpgradeRevisionInfo RevisionInfo;
    }

    // Metadata conversion revision info.
    [Serializable]
    public sealed class MetaDataUpgradeRevisionInfo
    {
        // From revision.
        public int From;

        // To revision.
        public int To;

        // Current revision.
        public int Current;
    }

    internal static class MetaDataUpgradeServiceExtensions
    {
        /// <summary>
        /// A shallow copy: the four fields are copied, but the Exception and RevisionInfo objects
        /// are shared with the source report.
        /// </summary>
        public static MetaDataUpgradeReport Clone(this MetaDataUpgradeReport report)
        {
            return new MetaDataUpgradeReport { State = report.State, Log = report.Log, Exception = report.Exception, RevisionInfo = report.RevisionInfo };
        }

        /// <summary>
        /// Builds one contract object per exception in the chain. Each inner exception becomes the
        /// InnerException of the previous one.
        /// </summary>
        public static MetaDataUpgradeServiceException ToMetaDataUpgradeServiceException(this Exception exception)
        {
            // Because this is an extension method, calling it on a null InnerException lands here.
            // That ends the recursion at the bottom of the chain.
            if (exception == null) return null;
            // ToString on each value turns a null HelpLink, Source, StackTrace or TargetSite into
            // a null field instead of throwing.
            return new MetaDataUpgradeServiceException
                {
                    TypeName = exception.GetType().Name,
                    Helplink = ToString(exception.HelpLink),
                    InnerException = exception.InnerException.ToMetaDataUpgradeServiceException(),
                    Message = ToString(exception.Message),
                    Source = ToString(exception.Source),
                    StackTrace = ToString(exception.StackTrace),
                    TargetSite = ToString(exception.TargetSite),
                };
        }

        private static string ToString(object source)
        {
            return source == null ? null : source.ToString();
        }
    }
}
