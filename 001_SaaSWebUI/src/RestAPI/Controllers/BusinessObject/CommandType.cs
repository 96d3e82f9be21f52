/*
 * Kinds of command on a business object: create, update or delete.
 */
namespace SaaS.WebUI.RestAPI.Controllers.BusinessObject
{
    public enum CommandType
    {
        Create,
        Update,
        Delete
    }
}
