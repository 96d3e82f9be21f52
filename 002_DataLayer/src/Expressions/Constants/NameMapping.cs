/*
 * Name-mapping constants, nested as NameMapping.Table.Incident.
 */
namespace DataLayer.Expressions.Constants
{
    public static class NameMapping
    {
        public static class Table
        {
            public const string Incident = "Incident";
        }
    }
}
