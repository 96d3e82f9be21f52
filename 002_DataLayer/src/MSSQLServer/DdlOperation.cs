/*
 * The four kinds of schema change: create, alter, drop and rename.
 */
namespace MSSQLServer
{
    public enum DdlOperation
    {
        Create,
        Alter,
        Drop,
        Rename
    }
}
