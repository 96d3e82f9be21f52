/*
 * Names the create, read, update and delete kinds of operation.
 */
namespace SaaS.Shared
{
    public enum LogCrudType
    {
        Create,
        Read,
        Update,
        Delete
    }
}
