using System;
using System.Collections.Generic;
using System.Text;
using SaaS.Shared.Extensions;
using DataLayer.SimpleParser;
using SaaS.Shared;

namespace DataLayer
{
    using CentralConfig.Contract;


    using ServiceManager.Service.Common;

    /// <summary>
    /// Utility to evaluate <see cref="Aspect"/> installation perequisitess.
    /// </summary>
    public static partial class AspectUtilty
    {
        /// <summary>
        /// Parse script expression.
        /// </summary>
        /// <param name="connection">Database connection. (<see cref="IConnection"/>)</param>
        /// <param name="script">Script text.</param>
        /// <param name="declareUnsupported">Whether to declare the methods that are not supported everywhere.</param>
        /// <returns>Root of parse tree and <see cref="ParserStatus"/> of parse activity.</returns>
        static KeyValuePair<ITypeValue, ParserStatus> ParseScript(IConnection connection, string script, bool declareUnsupported)
        {
            var resolver = new Resolver();
            var status = new ParserStatus();

            var query = new AspectQuery(connection);

            resolver.AddField("Now", new ConstantValue<DateTime>(DateTime.Now));
            resolver.AddField("UtcNow", new ConstantValue<DateTime>(DateTime.UtcNow));

            resolver.AddMethod("Date", new Func<string, DateTime>(DateTime.Parse));
            resolver.AddMethod("Guid", new Func<string, Guid>(Guid.Parse));
            resolver.AddMethod("Id", new Func<string, string, AspectId>((vendorId, id) => new AspectId(vendorId, id)));

            resolver.AddMethod("IsExist", new Func<AspectId, bool>(query.IsExist));
            resolver.AddMethod("IsUninstalled", new Func<AspectId, bool>(query.IsUninstalled));
            resolver.AddMethod("HasApplied", new Func<AspectId, int, bool>(query.HasApplied));
            resolver.AddMethod("CurrentVersion", new Func<AspectId, int?>(query.GetCurrentVersion));
            resolver.AddMethod("BaseVersion", new Func<AspectId, int?>(query.GetBaseVersion));
            resolver.AddMethod("LastVersion", new Func<AspectId, int?>(query.GetLastVersion));

            resolver.AddMethod("IsExist", new Func<string, string, bool>(query.IsExist));
            resolver.AddMethod("IsUninstalled", new Func<string, string, bool>(query.IsUninstalled));
            resolver.AddMethod("HasApplied", new Func<string, string, int, bool>(query.HasApplied));
            resolver.AddMethod("CurrentVersion", new Func<string, string, int?>(query.GetCurrentVersion));
            resolver.AddMethod("BaseVersion", new Func<string, string, int?>(query.GetBaseVersion));
            resolver.AddMethod("LastVersion", new Func<string, string, int?>(query.GetLastVersion));

            if (declareUnsupported)
            {
                // Not supported in SaaS yet.
                resolver.AddMethod("IsBOExist", new Func<string, bool>(query.IsBOExist));
                resolver.AddMethod("TableCount", new Func<string, int>(query.TableCount));
                resolver.AddMethod("IsTableExist", new Func<string, bool>(query.IsTableExist));
                resolver.AddMethod("IsTableExist", new Func<string, bool, bool>(query.IsTableExist));
                resolver.AddMethod("IsViewExist", new Func<string, bool>(query.IsViewExist));
                resolver.AddMethod("IsColumnExist", new Func<string, string, bool>(query.IsColumnExist));

                if (GetTenantFeature(connection, "enablegetsqlint"))
                {
                    resolver.AddMethod("GetSqlInt", new Func<string, int>(query.ExecuteSQL));
                }
            }

            var root = Parser.Parse(script, resolver, status);
            if (root != null && root.Type != typeof(bool))
            {
                status.AddError(S._S("Expecting boolean result but script returns '{0}'.", root.Type.Name));
            }

            return new KeyValuePair<ITypeValue, ParserStatus>(root, status);
        }

        /// <summary>
        /// Check script string.
        /// </summary>
        /// <param name="sessionContext">Connection details.</param>
        /// <param name="script">Script string.</param>
        /// <returns><see cref="KeyValuePair{Boolean,String}"/>, where <see cref="KeyValuePair{Boolean,String}.Key"/> indicates
        /// whether parsing/compilling process was success (<c>true</c>) or failed (<c>false</c>).</returns>
        public static KeyValuePair<bool, string> CheckScript(ISessionContext sessionContext, string script)
        {
            if (string.IsNullOrEmpty(script))
            {
                return new KeyValuePair<bool, string>(true, "Empty expression.");
            }

            using (var connection = new Connection(sessionContext))
            {
                var checkedRoot = ParseScript(connection, script, false);
                if (!checkedRoot.Value.Ok())
                {
                    return new KeyValuePair<bool, string>(false, checkedRoot.Value.ComposeMessage());
                }

                try
                {
                    checkedRoot.Key.GetValue(); // <= we need just trigger any possible expection on parsing
                    return new KeyValuePair<bool, string>(true, "");
                }
                catch (Exception exception)
                {
                    return new KeyValuePair<bool, string>(false, exception.Message);
                }
            }
        }

        /// <summary>
        /// Parses <see cref="script"/> and evaluates the whole expression. The root type of expression has to be a boolean.
        /// </summary>
        /// <param name="connection">Database connection. (<see cref="IConnection"/>)</param>
        /// <param name="script">Source script.</param>
        /// <param name="newList">List of proposed to be installed or upgraded <see cref="Aspect"/>s.</param>
        /// <param name="declareUnsupported">Whether to declare the methods that are not supported everywhere.</param>
        /// <returns><see cref="KeyValuePair{Boolean,String}"/>, where <see cref="KeyValuePair{Boolean,String}.Key"/>
        /// indicates whether invitation to install a new <see cref="Aspect"/>s is allowed.</returns>
        public static KeyValuePair<bool, string> EvaluateScript(
           IConnection connection,
           string script,
           Aspect[] newList,
           bool declareUnsupported = false)
        {
            if (string.IsNullOrEmpty(script))
            {
                throw new ArgumentException();
            }

            var errorBuilder = new StringBuilder();

            var query = new AspectQuery(connection);
            if (newList != null)
            {
                // Check whether any new Aspect to install is supplied with base version.
                for (int i = 0; i < newList.Length; i++)
                {
                    if (string.IsNullOrEmpty(newList[i].VendorId) || string.IsNullOrEmpty(newList[i].Id))
                    {
                        errorBuilder.AppendFormat(S._S("Incomplete aspect id passed."))
                            .AppendLine();

                    }
                    else
                    {
                        var currentVersion = query.GetLastVersion(newList[i].VendorId, newList[i].Id);
                        if (currentVersion != null && currentVersion.Value >= newList[i].Version)
                        {
                            errorBuilder.AppendFormat(S._S("{0}/{1}:: Cann't apply version {2} over installedVersion {3}.", newList[i].VendorId, newList[i].Id, newList[i].Version, currentVersion.Value))
                                .AppendLine();
                        }
                    }
                }

                if (errorBuilder.Length > 0)
                {
                    return new KeyValuePair<bool, string>(false, errorBuilder.ToString());
                }
            }

            var checkedRoot = ParseScript(connection, script, declareUnsupported);
            if (!checkedRoot.Value.Ok())
            {
                return new KeyValuePair<bool, string>(false, checkedRoot.Value.ComposeMessage());
            }

            try
            {
                var value = checkedRoot.Key.GetValue();
                return new KeyValuePair<bool, string>((value != null && (bool)value), "");
            }
            catch (Exception exception)
            {
                return new KeyValuePair<bool, string>(false, exception.Message);
            }
        }

        public static void UpdateAspects(IConnection connection, string loginId, Aspect[] applied, Aspect[] uninstalled)
        {
            if (applied != null)
            {
                for (int i = 0; i < applied.Length; i++)
                {
                    if (string.IsNullOrEmpty(applied[i].VendorId) || string.IsNullOrEmpty(applied[i].Id))
                    {
                        throw new ArgumentException();
                    }
                }
            }

            if (uninstalled != null)
            {
                for (int i = 0; i < uninstalled.Length; i++)
                {
                    if (string.IsNullOrEmpty(uninstalled[i].VendorId) || string.IsNullOrEmpty(uninstalled[i].Id))
                    {
                        throw new ArgumentException();
                    }
                }
            }

            var query = new AspectQuery(connection);
            if (applied != null)
            {
                for (int i = 0; i < applied.Length; i++)
                {
                    int? currentVersion = query.GetCurrentVersion(applied[i].VendorId, applied[i].Id);
                    InsertAspect(connection, loginId, applied[i].VendorId, applied[i].VendorName,
                        applied[i].Id, applied[i].Description, applied[i].Version);
                    if (currentVersion != null)
                    {
                        CloseAspect(connection, loginId, applied[i].VendorId, applied[i].Id, currentVersion.Value);
                    }
                }
            }

            if (uninstalled != null)
            {
                for (int i = 0; i < uninstalled.Length; i++)
                {
                    CloseAspect(connection, loginId, uninstalled[i].VendorId, uninstalled[i].Id, uninstalled[i].Version);
                }
            }
        }

        /// <summary>
        /// Inserts new <see cref="Aspect"/>, which represents or individual customization or a part of any vendor's product.
        /// </summary>
        /// <param name="connection">Database connection. (<see cref="IConnection"/>)</param>
        /// <param name="loginId">A user name.</param>
        /// <param name="vendorId">Vendor/provider unique identifier.</param>
        /// <param name="vendorName">Vendor/provider name.</param>
        /// <param name="id">Fetchure/customization's unique identifier within <see cref="vendorId"/> scope.</param>
        /// <param name="description">Optional description.</param>
        /// <param name="version">Version instance.</param>
        /// <param name="createDate">Optional creation date. If not specified, the current UTC date is used.</param>
        /// <param name="updateDate">Optional update date. If not specified, the current UTC date is used as last modification date.</param>
        /// <returns>Database command execution result.</returns>
        public static int InsertAspect(
            IConnection connection,
            string loginId,
            string vendorId,
            string vendorName,
            string id,
            string description,
            int version,
            DateTime? createDate = null,
            DateTime? updateDate = null)
        {
            var builder = new Insert("Frs_Aspect");

            builder.Connection = connection;

            builder.Values.Add("RecId", ODB.NewGuid(connection.ApplicationID));
            builder.Values.Add("CreatedBy", string.IsNullOrEmpty(loginId) ? "Admin" : loginId);
            builder.Values.Add("CreatedDateTime", createDate ?? DateTime.UtcNow);
            builder.Values.Add("LastModBy", string.IsNullOrEmpty(loginId) ? "Admin" : loginId);
            builder.Values.Add("LastModDateTime", updateDate ?? DateTime.UtcNow);
            builder.Values.Add("ReadOnly", true);

            builder.Values.Add("VendorId", vendorId);
            builder.Values.Add("VendorName", vendorName);
            builder.Values.Add("Id", id);
            builder.Values.Add("Description", description);
            builder.Values.Add("Version", version);
            builder.Values.Add("InstalledDate", createDate ?? DateTime.UtcNow);
            builder.Values.Add("UpdateDate", updateDate);

            return builder.Execute();
        }

        public static bool GetTenantFeature(IConnection connection, string featureFlag)
        {
            var configService = ServiceFactory.GetService<IConfigServiceAPI>();
            var tenantFeatures = configService.GetTenantFeatures(connection.ApplicationID);

            foreach (var tenantFeature in tenantFeatures)
            {
                if (tenantFeature.FeatureName.IsNotNullOrEmpty() && tenantFeature.FeatureName.Equals(featureFlag) && tenantFeature.state.Equals(TenantFeatureState.Enabled))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
