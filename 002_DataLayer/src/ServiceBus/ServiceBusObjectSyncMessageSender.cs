/*
 * Defines the data contract for an object sync message, which carries a tenant, a UTC timestamp
 * and sync operations already serialized to JSON.
 */
using System;
using DataLayer.Contract.ServiceBus;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using ServiceManager.Logging;

namespace DataLayer.ServiceBus
{
    [DataContract]
    class IsmObjectSyncMessage
    {
        [DataMember]
        public string TenantId;

        [DataMember]
        public DateTime TimestampUtc;

        [DataMember]
        public string SyncOpsJson;

        /// <summary>
        /// Builds the id from tenant and timestamp ticks, so two messages for the same tenant at
        /// the same tick get the same id.
        /// </summary>
        public string MessageId()
        {
            return $"IsmObjectSyncMessage-{TenantId}-{TimestampUtc.Ticks}";
        }
    }

    class ServiceBusObjectSyncMessageSender
    {
        private static readonly LogAccess _logger = new LogAccess();
    }
}
