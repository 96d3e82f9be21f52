/*
 * Kinds of report data source. The repository stores and reads them as their integer values, so
 * Collectiion is 0 and TableBase is 1.
 */
namespace HEAT.Reporting.Data.Contract.Enums
{
    public enum DataSourceType
    {
        Collectiion,
        TableBase
    }
}
