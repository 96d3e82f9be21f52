/*
 * The kind of change a service bus event reports: insert, update or delete.
 */
namespace DataLayer.Contract.ServiceBus
{
    public enum ServiceBusChangeEventKind
    {
        Insert,
        Update,
        Delete
    }
}
