/*
 * The writable fields of a stored value: IStoredValue without its four audit fields.
 */
namespace DataLayer.StoredValues.Requests
{
    public interface IStoredValueRequest
    {
        string RecId { get; set; }

        string Name { get; set; }

        string Value { get; set; }

        string Type { get; set; }

        string Description { get; set; }

        bool UserSpecific { get; set; }

        bool SessionPersistent { get; set; }
    }
}
