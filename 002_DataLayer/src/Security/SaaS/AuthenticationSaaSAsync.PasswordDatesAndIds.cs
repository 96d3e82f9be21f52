/*
 * Single-value lookups for the authentication class. Most methods build an AsyncQuery on a
 * connection the caller supplies. Each filters one table by a key, limits the result to one row,
 * and returns a single column. RetrieveEmpIDFromDeviceID differs: it opens its own connection from
 * ConnectionParams and encrypts the device id before matching. Because these methods neither
 * commit nor dispose the connection passed in, the caller stays in charge of its lifetime.
 */
using CentralConfig.Contract;
using MetaDataDefinition;
using MetaDataDefinition.Common;
using ServiceManager.Service.Common;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DataLayer.Security.SaaS
{
    public partial class AuthenticationSaaSAsync : IAuthenticationAsync
    {
        /// <summary>
        /// Gets the date and time of the user's internal password from the identity table
        /// </summary>
        /// <param name="loginID">user login id</param>
        /// <param name="connection">db connection</param>
        /// <returns>internal password date if available</returns>
        public async Task<DateTime?> GetInternalPasswordDateTime(string loginID, IConnection connection)
        {
            using (AsyncQuery qry = new AsyncQuery())
            {
                qry.Connection = connection;
                qry.AddTable(new DataLayer.QuerySyntax.Table("Bradalin_CompositeContract_Identity"));
                qry.AddWhere((Record r) => r.tf["LoginId"] == loginID);
                // With Top = 1, SingleOrDefaultAsync sees at most one row even when several
                // identity rows share a login; no order is set, so which of them is read isn't
                // fixed.
                qry.Top = 1;
                qry.AddFields(InternalPwdDateTimeFieldName);
                return await qry.Select(r => r.tf[InternalPwdDateTimeFieldName].FetchDateTime()).SingleOrDefaultAsync();
            }
        }

        /// <summary>
        /// Gets user password creation date details from the password history table
        /// </summary>
        /// <param name="loginID">user login id</param>
        /// <param name="connection">db connection</param>
        /// <returns>created date if available</returns>
        public async Task<DateTime?> GetUserPasswordCreationDate(string loginID, IConnection connection)
        {
            using (AsyncQuery qry = new AsyncQuery())
            {
                qry.Connection = connection;
                qry.AddTable(new DataLayer.QuerySyntax.Table("Bradalin_data_password_history"));
                qry.AddWhere((Record r) => r.tf["LoginId"] == loginID);
                qry.AddWhere((Record r) => r.tf["IsActive"] == 1);
                qry.Top = 1;
                qry.AddFields("CreatedDateTime");
                // Sorting descending by CreatedDateTime with Top = 1 picks the newest active
                // history entry for the login.
                qry.AddOrderBy((r) => r.tf["CreatedDateTime"], OrderByDirection.Descending);
                return await qry.Select(r => r.tf["CreatedDateTime"].FetchDateTime()).SingleOrDefaultAsync();
            }
        }

        public async Task<string> RetrieveLoginIDFromEmailID(string emailID, IConnection connection)
        {
            using (AsyncQuery qry = new AsyncQuery() { Connection = connection })
            {
                qry.Connection = connection;
                qry.AddTable(new DataLayer.QuerySyntax.Table("Employee"));
                // The email must equal the PrimaryEmailFieldName value exactly. With duplicates,
                // the unordered Top = 1 means any one matching employee's login may come back.
                qry.AddWhere((Record r) => r.tf[PrimaryEmailFieldName] == emailID);
                qry.Top = 1;
                qry.AddFields(LoginIDFieldName);
                return await qry.Select(r => r.tf[LoginIDFieldName].FetchString()).SingleOrDefaultAsync();
            }
        }

        /// <summary>
        /// Gets the employee id registered for a mobile device
        /// </summary>
        /// <param name="deviceId">device id, stored encrypted</param>
        /// <param name="tenantId">tenant id</param>
        /// <param name="connParams">db connection parameters</param>
        /// <returns>employee id if available</returns>
        public async Task<string> RetrieveEmpIDFromDeviceID(string deviceId, string tenantId, ConnectionParams connParams)
        {
            string empID = null;
            IConfigServiceAPI configService = ServiceFactory.GetService<IConfigServiceAPI>();
            IConfigServiceAPI encryptionService = ServiceFactory.GetService<IConfigServiceAPI>();
            configService.GetEncryptionKey(tenantId);
            // Encrypting the incoming id lets the WHERE clause compare it directly with the stored
            // encrypted column.
            deviceId = encryptionService.Encrypt(deviceId, tenantId);
            using Connection connection = await Connection.CreateAsync(connParams);
            using (AsyncQuery qry = new AsyncQuery() { Connection = connection })
            {
                qry.AddTable("dallelix_MobileDeviceRegistration");
                qry.AddFields("dallelix_EmpID");
                qry.AddWhere((Record r) => r.tf["dallelix_DeviceId"] == deviceId);
                // Only the first matching record is read before the loop breaks; empID stays null
                // when nothing matches.
                await foreach (Record record in qry)
                {
                    empID = record.tf["dallelix_EmpID"].FetchString();
                    break;
                }
            }
            return empID;
        }
    }
}
