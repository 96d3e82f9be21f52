/*
 * Separates service bus events about data changes from events about metadata changes.
 */
namespace DataLayer.Contract.ServiceBus
{
    public enum ServiceBusEventKind
    {
        DataChange,
        MetadataChange
    }
}
