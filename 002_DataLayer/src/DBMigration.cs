/*
 * Empty static class, brought in through using static by the DDL commands.
 */
namespace DataLayer
{
    public static class DBMigration
    {
    }
}
