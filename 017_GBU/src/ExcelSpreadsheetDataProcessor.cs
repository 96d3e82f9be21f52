/*
 * Reuses all of the OLE DB reading in XlsOledbDataProcessor and changes only the Extended
 * Properties text that goes to the provider.
 */
namespace GBU
{
    // .xlsx workbooks.
    public class ExcelSpreadsheetDataProcessor : XlsOledbDataProcessor
    {
        public ExcelSpreadsheetDataProcessor(string name)
            : base(name)
        {
        }

        protected override string ExtendedProperties
        {
            get { return "Excel 12.0 Xml;HDR=YES;IMEX=1"; }
        }
    }
}
