using System;
using System.Web;
using DataLayer;

namespace SaaS.WebUI.Handlers
{
    /// <summary>
    /// Writes grid and search data to a spreadsheet file in the response.
    /// </summary>
    public static class ExportToExcel
    {
        public enum Operation
        {
            EXCEL,
            CrossDef,
            CSV
        }

        /// <summary>
        /// The operation named by the request's "def" parameter; a spreadsheet export when it names none.
        /// </summary>
        public static Operation GetExportType(string def)
        {
            Operation operation;
            return !string.IsNullOrWhiteSpace(def) && Enum.TryParse(def.Trim(), true, out operation) ? operation : Operation.EXCEL;
        }

        public static void WriteReport(HttpContext httpContext, ISessionContext sessionContext, string fileName, ExportType exportType)
        {
            throw new NotImplementedException();
        }
    }
}
