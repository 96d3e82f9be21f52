/*
 * Parses a connection string into server, database, user and password, accepting SQL Server-style
 * and PostgreSQL-style key names. ToString writes the current InitialCatalog back into the
 * original string.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace SaaS.WebUI.Staging
{
    public class ParsedConnectionString
    {
        public string Server { get; set; }
        public string InitialCatalog { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public string ConnectionString { get; set; }

        public ParsedConnectionString(string connectionString)
        {
            ConnectionString = connectionString;

            string test = connectionString.ToLower();

            // Each part is split at its first '=', so "Password=p=q" gives "p=q". Keys are trimmed
            // and lowercased, but values are left as written. A key repeated in the string makes
            // ToDictionary throw ArgumentException.
            var dict = connectionString.Split(';').Where(p => p.Contains("=")).Select(p => new { s = p, split = p.Split(new[] { '=' }, 2) }).Select(a => a.split).ToDictionary(s => s[0].Trim().ToLower(), s => s[1]);

            // "Host=db;Port=1234;Database=x;Username=u" gives Server "db,1234", InitialCatalog "x"
            // and UserId "u".
            if (dict.ContainsKey("server"))
                Server = dict["server"];
            else if (dict.ContainsKey("data source"))
                Server = dict["data source"];
            else if (dict.ContainsKey("host"))
                Server = dict["host"] + (dict.ContainsKey("port") ? "," + dict["port"] : ""); // "host,port" as SQL Server names a port

            // the tenant's server may name the database and user in its own words (PostgreSQL: Database, Username)
            InitialCatalog = dict.ContainsKey("initial catalog") ? dict["initial catalog"] : dict["database"];

            // The check matches only the exact lowercased text, with no spaces around '='. In that
            // case UserId and Password stay null.
            if (test.Contains("integrated security=true"))
                return;

            UserId = dict.ContainsKey("user id") ? dict["user id"] : dict["username"];
            Password = dict.ContainsKey("password") ? dict["password"] : null;
        }

        /// <summary>The connection string, naming the database that InitialCatalog holds now.</summary>
        public override string ToString()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = this.ConnectionString };
            // DbConnectionStringBuilder matches keys without regard to case, so "Initial Catalog"
            // in the stored string is found and overwritten.
            builder[builder.ContainsKey("initial catalog") ? "initial catalog" : "database"] = InitialCatalog;
            return builder.ConnectionString;
        }
    }
}
