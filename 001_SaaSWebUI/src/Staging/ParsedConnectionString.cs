using System;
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

            var dict = test.Split(';').Where(p => p.Contains("=")).Select(p => new { s = p, split = p.Split('=') }).Select(a => a.split).ToDictionary(s => s[0], s => s[1]);

            if (dict.ContainsKey("server"))
                Server = dict["server"];
            else if (dict.ContainsKey("data source"))
                Server = dict["data source"];

            InitialCatalog = dict["initial catalog"];

            if (test.Contains("integrated security=true"))
                return;

            UserId = dict["user id"];
            Password = dict["password"];
        }

        public override string ToString()
        {
            return this.ConnectionString;
        }
    }
}
