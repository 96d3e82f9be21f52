/*
 * Reads value_in_use for one configuration_id from the configurations table in the server's system
 * schema. The value is returned as an int when it is convertible and returned unchanged otherwise.
 * A caller may pass its own connection to reuse.
 */
using System;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
    internal partial class ServerConfigurationController
    {
        internal virtual object GetServerConfigurationOption(int configurationId, IConnection outerConnection = null)
        {
            // A connection passed in by the caller is used and left open. Only a connection
            // created here is closed in finally, even when the query throws.
            var connection = outerConnection ?? new Connection(SessionContext);
            try
            {
                var q = new Query { Connection = connection };
                q.AddTable(new QuerySyntax.Table("configurations", null, MSSQLServer.Schema.SystemSchemaName, null, null));
                q.AddFields(new[] { "configuration_id", "value_in_use" });
                q.AddWhere(r => r.tf["configuration_id"] == configurationId);
                var value = q.Select(r => r.tf["value_in_use"].GetValue()).FirstOrDefault();
                // A missing row gives null, which is not IConvertible and is returned as is. A
                // convertible value outside the Int32 range makes Convert.ToInt32 throw.
                return value is IConvertible ? Convert.ToInt32(value) : value;
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Close();
                }
            }
        }
    }
}
