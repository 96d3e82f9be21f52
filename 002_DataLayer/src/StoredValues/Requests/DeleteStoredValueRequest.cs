/*
 * Holds only the record id of a stored value to delete.
 */
namespace DataLayer.StoredValues.Requests;

public class DeleteStoredValueRequest
{
    public string RecId;
}
