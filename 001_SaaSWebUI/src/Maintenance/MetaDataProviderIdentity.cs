/*
 * Checks whether given identity data matches the metadata database reached through the Connection
 * connection string. Validate opens that connection and gets an engine-specific validator from
 * CreateValidator, which supports only SQL Server. Any failure, including an unsupported engine,
 * is caught and returned as a serializable exception in the result, never thrown. The SQL Server
 * validator declares the system-view table and column names its queries use.
 */
using System;
using System.Configuration;

using DataLayer;

namespace SaaS.WebUI.Maintenance
{
    // Shared metadata provider identity specific functionality.
    internal static partial class MetaDataProviderIdentity
    {
        // Provider application ID.
        private const string ApplicationId = "Default";

        // Provider connection string key.
        private const string ConnectionKey = "Connection";

        /// <summary>
        /// IsSucceeded stays false unless the validator returns true. Any exception is stored in
        /// result.Exception.
        /// </summary>
        public static MetaDataProviderIdentityValidation Validate(MetaDataProviderEngine engine, byte[] data)
        {
            var result = new MetaDataProviderIdentityValidation();
            try
            {
                // The ConnectionStrings indexer returns null for an unknown name. A missing
                // Connection entry therefore fails on the next line and ends up as the result's
                // exception.
                var source = ConfigurationManager.ConnectionStrings[ConnectionKey];
                var parameters = new ConnectionParams { Provider = source.ProviderName, ConnectionString = source.ConnectionString };
                using (var connection = new Connection(parameters))
                {
                    var validator = CreateValidator(engine);
                    // Thrown inside the try, so an unsupported engine is reported through
                    // result.Exception with the localized message.
                    if (validator == null)
                        throw new PlatformNotSupportedException(string.Format(Resources.Mdpi_Exception_EngineNotSupported, engine));
                    result.IsSucceeded = validator.Validate(connection, data);
                }
            }
            catch (Exception exception)
            {
                result.Exception = exception.ToMetaDataProviderIdentityServiceException();
            }
            return result;
        }

        /// <summary>
        /// Only SqlServer maps to a validator. Every other engine value returns null.
        /// </summary>
        private static IIdentityValidator CreateValidator(MetaDataProviderEngine engine)
        {
            switch (engine)
            {
                case MetaDataProviderEngine.SqlServer:
                    return new SqlServerIdentityValidator();
            }
            return null;
        }

        // Implements SQL Server specific metadata identity functionality.
        private sealed partial class SqlServerIdentityValidator : IIdentityValidator
        {
            /// <summary>
            /// Column constants carry the table alias, so DatabaseGuid expands to drs.database_guid
            /// and can be used directly in an aliased query.
            /// </summary>
            private static class DatabaseRecoveryStatus
            {
                public const string Table = "sys.database_recovery_status";
                public const string Alias = "drs";
                public static class Columns
                {
                    public const string DatabaseGuid = Alias + "." + "database_guid";
                    public const string DatabaseId = Alias + "." + "database_id";
                }
            }

            private static class Databases
            {
                public const string Table = "sys.databases";
                public const string Alias = "dbs";
                public static class Columns
                {
                    public const string DatabaseId = Alias + "." + "database_id";
                    public const string DatabaseName = Alias + "." + "name";
                }
            }
        }

        // Metadata identity validator interface.
        private interface IIdentityValidator
        {
            // Checks whether the specified metadata corresponds to the specified connection. Returns TRUE in case of success.
            bool Validate(IConnection connection, byte[] data);
        }
    }
}
