/*
 * Defines the Service Bus change event message; Json.NET writes both of its enum properties as
 * member names rather than numbers.
 */
using System;
using js = Newtonsoft.Json;
using jsconv = Newtonsoft.Json.Converters;
using System.Collections.Generic;
using DataLayer.Contract.ServiceBus;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace DataLayer.ServiceBus
{
    class ServciceBusChangeEventSender
    {
    }

    /// <summary>
    /// One object change: tenant, sender and origin, the change kind, the object id and type, a
    /// timestamp, and field values keyed by name.
    /// </summary>
    class ServiceBusChangeMessage : IServiceBusChangeEvent
    {
        [js.JsonConverter(typeof(jsconv.StringEnumConverter))]
        public ServiceBusEventKind EventKind { get; set;}

        public string TenantId { get; set; }

        public string Sender { get; set; }

        public string Origin { get; set; }

        [js.JsonConverter(typeof(jsconv.StringEnumConverter))]
        public ServiceBusChangeEventKind ChangeKind { get; set; }

        public string ObjectId { get; set; }

        public string TypeRef { get; set; }

        public DateTime TimeStamp { get; set; }

        public Dictionary<string, object> FieldValues { get; set; }
    }
}
