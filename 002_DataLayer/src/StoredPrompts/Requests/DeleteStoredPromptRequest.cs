/*
 * Holds only the record id of a stored prompt to delete.
 */
namespace DataLayer.StoredPrompts.Requests;

public class DeleteStoredPromptRequest
{
    public string RecId;
}
