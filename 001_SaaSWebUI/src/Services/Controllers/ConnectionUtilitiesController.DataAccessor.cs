/*
 * Reads and reports on stored email connection settings. Outgoing connections live in the
 * TenantEmailConfiguration table and incoming mailboxes in TenantEmailMailbox. The boolean
 * outgoing argument picks the table for each call. GetPassword is GetSecret fixed to the Password
 * column; the stored value is passed through TryDecrypt before it is returned. Test results are
 * written to the log rather than to these tables. All members are explicit IDataAccessor
 * implementations, so they can only be called through that interface.
 */
namespace SaaS.WebUI.Services.Controllers
{
    using System;
    using DataLayer;
    using ServiceManager.Logging;

    public partial class ConnectionUtilitiesController
    {
        private partial class DataAccessor
        {
            private const string OutgoingConfigurationTable = "TenantEmailConfiguration";
            private const string IncomingMailboxTable = "TenantEmailMailbox";

            string IDataAccessor.GetPassword(string recID, bool outgoing)
            {
                return ((IDataAccessor)this).GetSecret(recID, "Password", outgoing);
            }

            /// <summary>
            /// Reads one column of the connection with RecId recID and returns the first matching
            /// row's value, decrypted. Null or empty values are returned as they are, without
            /// TryDecrypt. If no row matches, it throws InvalidOperationException.
            /// </summary>
            string IDataAccessor.GetSecret(string recID, string columnName, bool outgoing)
            {
                ObjectTable table;
                var query = CreateConnectionQuery(outgoing ? OutgoingConfigurationTable : IncomingMailboxTable, columnName, out table);
                query.AddWhere(r => r.of[table.TableKey, "RecId"] == (DataValue)recID, false);
                using (var connection = new Connection(SessionContext))
                {
                    query.Connection = connection;
                    foreach (Record record in query)
                    {
                        bool decrypted;
                        var value = record.of[table.TableKey, columnName].GetString();
                        return string.IsNullOrEmpty(value) ? value : ((IDataAccessor)this).TryDecrypt(value, out decrypted);
                    }
                }

                throw new InvalidOperationException(string.Format("Connection {0} not found.", recID));
            }

            /// <summary>
            /// Logs the test at Info level under the email_services subsystem. The timestamp uses
            /// the round-trip "o" format.
            /// </summary>
            void IDataAccessor.SetTestResult(string message, string recID, string protocol, bool outgoing, DateTime timestamp)
            {
                _logger.LogInfo(LogLevel.Info.ToString(), SubSystemID.email_services, LoggingContext.FromSessionContext(SessionContext),
                    string.Format("Connection test {0} ({1}, {2}) at {3:o}: {4}", recID, protocol, outgoing ? "outgoing" : "incoming", timestamp, message));
            }
        }
    }
}
