/*
 * Shape of a service bus change notification: whether data or metadata changed, the insert, update
 * or delete kind, tenant, sender, origin, the affected object and type, a timestamp, and field
 * values in a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;

namespace DataLayer.Contract.ServiceBus
{
    public interface IServiceBusChangeEvent
    {
        ServiceBusEventKind EventKind { get; set; }
        string TenantId { get; set; }
        string Sender { get; set; }
        string Origin { get; set; }
        ServiceBusChangeEventKind ChangeKind { get; set; }
        string ObjectId { get; set; }
        string TypeRef { get; set; }
        DateTime TimeStamp { get; set; }
        Dictionary<string, object> FieldValues { get; set; }
    }
}
