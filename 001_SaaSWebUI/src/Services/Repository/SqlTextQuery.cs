/*
 * Command that builds one SELECT from the names in Select, the table in From, and an optional
 * Where text. Column and table names are wrapped in brackets, while Where is appended exactly as
 * given. Execute builds the command and returns a reader, which the caller must dispose.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.Services.Repository
{
    public class SqlTextQuery : Command
    {
        public SqlTextQuery(IConnection connection)
        {
            Select = new List<string>();
            // A null connection leaves Connection unset, so it must be assigned before Execute.
            if (connection != null)
            {
                Connection = connection;
            }
        }

        public List<string> Select { get; private set; }

        public string From { get; set; }

        public string Where { get; set; }

        public override string PrimaryTableName
        {
            get { return From; }
        }

        public override void BuildSQL(SQLBuilder b)
        {
            // An empty Select list selects "*". Example: Select Name and Owner with From
            // "Incident" gives SELECT [Name], [Owner] FROM [Incident].
            var fields = Select.Count == 0 ? "*" : string.Join(", ", Select.Select(QuoteName));
            var sql = "SELECT " + fields + " FROM " + QuoteName(From);
            if (!string.IsNullOrWhiteSpace(Where))
            {
                sql += " WHERE " + Where;
            }
            b.AddString(sql);
        }

        public DbDataReader Execute()
        {
            CheckCreateCommandAndParameters();
            return ExecuteReaderInternal();
        }

        /// <summary>
        /// A name that already starts with "[" and ends with "]" is kept as is. Otherwise any "]"
        /// is doubled: "a]b" becomes "[a]]b]". A null name throws.
        /// </summary>
        private static string QuoteName(string name)
        {
            if (name.StartsWith("[") && name.EndsWith("]"))
            {
                return name;
            }
            return "[" + name.Replace("]", "]]") + "]";
        }
    }
}
