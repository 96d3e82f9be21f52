/*
 * Four processor kinds, numbered 0 to 3 in declared order.
 */
namespace GBU
{
    public enum DataProcessorTypes
    {
        XlsOledb,
        XmlReader,
        ExcelSpreadsheet,
        CsvOdbc
    }
}
