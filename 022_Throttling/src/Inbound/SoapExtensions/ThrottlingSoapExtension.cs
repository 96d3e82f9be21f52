/*
 * Limits how many requests of each tenant a SOAP service runs at the same time. The attribute's
 * parameter index reaches each instance through GetInitializer and Initialize. After a request is
 * deserialized, Enter reads the tenant id from that parameter and counts the request, and after
 * the response is serialized, Leave releases it. The counters live in one static dictionary shared
 * by all requests, keyed by tenant id ignoring case.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;

namespace Throttling.Inbound.SoapExtensions
{
    public class ThrottlingSoapExtension : SoapExtension
    {
        public const string MaxConcurrentRequestsSetting = "Throttling.MaxConcurrentRequestsPerTenant";

        private static readonly ConcurrentDictionary<string, int[]> RunningRequests = new ConcurrentDictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        private int _indexTenantIdParameter = -1;
        private string _tenantId;

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            var throttling = attribute as ThrottlingSoapExtensionAttribute;
            // A null attribute gives -1, which turns throttling off for that method.
            return throttling == null ? -1 : throttling.IndexTenantIdParameter;
        }

        public override object GetInitializer(Type serviceType)
        {
            return -1;
        }

        public override void Initialize(object initializer)
        {
            _indexTenantIdParameter = initializer is int ? (int)initializer : -1;
        }

        public override Stream ChainStream(Stream stream)
        {
            return stream;
        }

        public override void ProcessMessage(SoapMessage message)
        {
            // Client-side messages are ignored, so only requests this service receives are
            // counted.
            if (!(message is SoapServerMessage))
            {
                return;
            }

            switch (message.Stage)
            {
                case SoapMessageStage.AfterDeserialize:
                    Enter(message);
                    break;
                case SoapMessageStage.AfterSerialize:
                    Leave();
                    break;
            }
        }

        private void Enter(SoapMessage message)
        {
            int limit = MaxConcurrentRequests();
            // Throttling is off when the setting is missing, not a number or not positive, and a
            // parameter index beyond the method's inputs is ignored rather than treated as an
            // error.
            if (limit <= 0 || _indexTenantIdParameter < 0 || message.MethodInfo == null || _indexTenantIdParameter >= message.MethodInfo.InParameters.Length)
            {
                return;
            }

            string tenantId = message.GetInParameterValue(_indexTenantIdParameter) as string;
            if (string.IsNullOrEmpty(tenantId))
            {
                return;
            }

            int[] counter = RunningRequests.GetOrAdd(tenantId, key => new int[1]);
            // Incrementing first and undoing on overflow keeps the check atomic: with a limit of
            // 2, a third concurrent request raises the count to 3, puts it back to 2 and is
            // rejected.
            if (Interlocked.Increment(ref counter[0]) > limit)
            {
                Interlocked.Decrement(ref counter[0]);
                throw new SoapException(string.Format("Too many concurrent requests for tenant '{0}'.", tenantId),
                    new XmlQualifiedName("TooManyRequests"));
            }

            // The tenant is stored only for admitted requests, so Leave decrements only what Enter
            // counted, and rejected or skipped requests leave it null.
            _tenantId = tenantId;
        }

        private void Leave()
        {
            if (_tenantId == null)
            {
                return;
            }

            int[] counter;
            if (RunningRequests.TryGetValue(_tenantId, out counter))
            {
                Interlocked.Decrement(ref counter[0]);
            }

            _tenantId = null;
        }

        private static int MaxConcurrentRequests()
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[MaxConcurrentRequestsSetting], out value) ? value : 0;
        }
    }
}
