/*
 * Holds update, insert and skip counts plus an error message for an import.
 */
using System.Web;

namespace SaaS.WebUI
{
    public class ImportResult
    {
        public int UpdatedCount;
        public int InsertedCount;
        public int SkippedCount;
        public string ErrorMessage;
    }
}
