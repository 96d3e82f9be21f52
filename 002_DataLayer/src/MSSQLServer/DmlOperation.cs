/*
 * Kinds of data change: insert, update and delete, with None first as the default.
 */
namespace MSSQLServer
{
    public enum DmlOperation
    {
        None,
        Insert,
        Update,
        Delete
    }
}
