/*
 * Creates guest users for a tenant through self-registration, and reads and saves the per-tenant
 * settings that shape those users. RegisterGuestUser opens a session authorized with the tenant's
 * API key from the SelfRegistrationCredentials configuration section. It stops unless the config
 * service reports self-registration enabled for that application. Then, inside one
 * ObjectTransaction, it validates the data, inserts the user with a generated password, links
 * roles, queues optional email quick actions and commits. Settings live in two places: the enabled
 * flag in the config service and the other fields in a single TenantSelfRegistrationConfig row,
 * which the GetSelfRegistrationSettings overloads merge and SaveSelfRegistrationSettings writes
 * back.
 */
using System;
using System.Web;
using System.Configuration;
using System.Web.Configuration;
using CentralConfig.Contract;
using System.Collections.Generic;
using SaaS.WebUI;

using DataLayer;
using DataLayer.Security.Password;
using DataLayer.SynchProcedures;
using DataLayer.StandardizedMetadata;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using SaaS.WebUI.QuickActions;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.Services;

/// <summary>
/// Summary description for SelfRegistrationController
/// </summary>
public static partial class SelfRegistrationController
{

    /// <summary>
    /// Looks up the API key configured for tenantId. The key stays null when the section is absent,
    /// the tenant has no entry, or its APIKey is empty.
    /// </summary>
    private static void GetAPIKey(string tenantId, out string key)
    {
        // the section as the application reads it (opening web.config as a file restarts the application under Mono)
        var configCredentialsSection = (SelfRegistrationCredentials)System.Web.Configuration.WebConfigurationManager.GetSection("SelfRegistrationCredentials");

        key = null;
        if (configCredentialsSection != null)
        {
            // The Tenants indexer matches on TenantId, the key that
            // SelfRegistrationCredentialsElementCollection assigns to each entry.
            if (configCredentialsSection.Tenants[tenantId] != null)
            {
                TenantElement tenant = configCredentialsSection.Tenants[tenantId];
                if (!String.IsNullOrEmpty(tenant.APIKey))
                {
                    key = tenant.APIKey;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Builds the session that registration runs under: the tenant's configured key goes to
    /// SessionController.AuthorizeAPIKey, and the result is wrapped together with the current
    /// request context.
    /// </summary>
    private static SessionContext GetSessionForRegistration(string tenantId)
    {
        string key = null;
        GetAPIKey(tenantId, out key);
        SessionInfo sessionInfo = SessionController.AuthorizeAPIKey(key, tenantId, null, null);
        var httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);
        return new SessionContext(sessionInfo, httpContext);
    }

    /// <summary>
    /// Returns true only when the final commit leaves RetObj.errors empty; failures raised before
    /// that point surface as exceptions.
    /// </summary>
    public static bool RegisterGuestUser(string tenantId, SelfRegisterData userdata)
    {
        bool wasUserCreated = false;
        SessionContext session = GetSessionForRegistration(tenantId);
        if (session == null)
            throw new System.ApplicationException("Access denied");

        // Self-registration must be switched on for the tenant in the config service; this is the
        // same flag that GetSelfRegistrationSettings reports as enabled.
        IConfigServiceAPI api = ServiceFactory.GetService<IConfigServiceAPI>();
        if (!api.GetTenantSelfRegistration(session.ApplicationID()))
            throw new System.ApplicationException("Access denied");

        // EndCodeTag below runs only when the using block finishes without throwing.
        session.StartCodeTag("selfreg");
        using (ObjectTransaction transaction = new ObjectTransaction(session))
        {
            //
            // Retrieve information about the register user rules.
            //
            IdentityStore IdentityStoreInfo = new IdentityStore(session);
            // Checks the submitted data against the identity store information before any insert
            // is queued.
            CheckWhetherRegisterDataIsOk(transaction.GetConnection(), userdata, IdentityStoreInfo.IdentitystoreInfo);
            //
            // Get all other informations about self registration rules.
            //
            SelfRegistrationSettings SelfRegistrationSettings = GetSelfRegistrationSettings(transaction.GetConnection()) ?? new SelfRegistrationSettings();

            // Maps the submitted profile onto the user record's column names, for example
            // PrimaryPhone to Phone1 and Address to Address1. Keys compare case-insensitively.
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            values.Add("FirstName", userdata.FirstName);
            values.Add("LastName", userdata.LastName);
            values.Add("MiddleName", userdata.MiddleName);

            values.Add("LoginID", userdata.LoginId);
            values.Add("PrimaryEmail", userdata.PrimaryEmail);
            values.Add("Phone1", userdata.PrimaryPhone);


            values.Add("Address1", userdata.Address);
            values.Add("Address1City", userdata.City);
            values.Add("Address1State", userdata.State);
            values.Add("Address1Country", userdata.Country);
            values.Add("Address1Zip", userdata.Zip);

            // The account is created for internal authentication, with a password generated from
            // the database password policy and stamped with the current local time. The password
            // is not returned to the caller.
            PasswordPolicy passwordPolicy = PasswordPolicy.ReadFromDB(transaction.GetConnection());
            values.Add("IsInternalAuth", true);
            String internalPwd = passwordPolicy.GeneratePassword();
            values.Add("InternalAuthPasswd", internalPwd);
            values.Add("InternalPwdDateTime", DateTime.Now);

            // When no settings row exists, the empty settings object from above applies, so no
            // status, team, roles or emails are added.
            SaveAndActionResponse RetObj = new SaveAndActionResponse();
            // A status is written only when both the name and its _Valid value are non-empty. For
            // example, DefaultStatus "Active" with an empty DefaultStatus_Valid writes no Status
            // at all.
            if (!String.IsNullOrEmpty(SelfRegistrationSettings.DefaultStatus) && !String.IsNullOrEmpty(SelfRegistrationSettings.DefaultStatus_Valid))
            {
                values.Add("Status", SelfRegistrationSettings.DefaultStatus);
                values.Add("Status_Valid", SelfRegistrationSettings.DefaultStatus_Valid);
            }
            if (!String.IsNullOrEmpty(SelfRegistrationSettings.DefaultTeam) && !String.IsNullOrEmpty(SelfRegistrationSettings.DefaultTeam_Valid))
            {
                values.Add("Team", SelfRegistrationSettings.DefaultTeam);
                values.Add("Team_Valid", SelfRegistrationSettings.DefaultTeam_Valid);
            }

            // Splits on commas without trimming, so "a, b" gives "a" and " b". A null AssignRoles
            // gives null and no links, while an empty string gives one empty role name.
            var roles = SelfRegistrationSettings.AssignRoles?.Split(',');
            // The id is generated up front so that the insert, the role links and the quick-action
            // operations all refer to the same new user.
            string newRecordId = DataModel.GetNewRecordId();
            // RetObj.errors is passed here, and it is the same list that is inspected after the
            // commit.
            transaction.AddInsert(true, IdentityStoreInfo.CurrentUserTableRef, newRecordId, values, RetObj.errors);

            if (roles != null)
            {
                foreach (var role in roles)
                {
                    // Each role name is resolved to a record id and linked through the
                    // Frs_def_role# relationship, within the same transaction as the insert.
                    string roleId = GetRoleId(transaction.GetConnection(), role);
                    transaction.AddLink(true, IdentityStoreInfo.CurrentUserTableRef, newRecordId, "Frs_def_role#", roleId, "");
                }
            }

            // One ExecuteAction instance prepares both quick actions and is later handed to
            // ObjectSave.ExecuteAndCommit with the same transaction.
            ExecuteAction executeAction = new ExecuteAction();
            // Execute Send Email if one was configured
            //
            if (!String.IsNullOrEmpty(SelfRegistrationSettings.UserSendEmailQAId))
            {
                var userActionId = SelfRegistrationSettings.UserSendEmailQAId;
                // The quick action is prepared against the new record and run on an object
                // operation added for the action's own table, keyed by the new record id.
                SystemActionDef userAction = executeAction.Prepare(transaction, newRecordId, userActionId);
                var userOp =
                  transaction.AddObjectOp(userAction.ActionDef.TableRef, newRecordId);

                transaction.ExecuteQuickAction(false, userOp.Id, userAction, RetObj, new List<object[]>(), null);
            }

            // The admin email is configured independently, so either email, both or neither may
            // run.
            if (!String.IsNullOrEmpty(SelfRegistrationSettings.AdminSendEmailQAId))
            {
                var adminActionId = SelfRegistrationSettings.AdminSendEmailQAId;
                SystemActionDef adminAction = executeAction.Prepare(transaction, newRecordId, adminActionId);
                var adminOp =
                  transaction.AddObjectOp(adminAction.ActionDef.TableRef, newRecordId);

                transaction.ExecuteQuickAction(false, adminOp.Id, adminAction, RetObj, new List<object[]>(), null);
            }
            
            // Success is judged only by whether errors remain after this commit.
            ObjectSave.ExecuteAndCommit(transaction, RetObj.errors, executeAction);
            wasUserCreated = !RetObj.errors.HasErrors();
        }
        session.EndCodeTag("selfreg");
        // skipCheck is static, so this reset applies process-wide, not only to this request.
        PasswordPolicy.skipCheck = false;
        return wasUserCreated;
    }

    /// <summary>
    /// Reads the single TenantSelfRegistrationConfig row over the given connection. It returns null
    /// when there are no rows and throws ApplicationException on a second row. It always leaves
    /// enabled false, because that flag lives in the config service.
    /// </summary>
    internal static SelfRegistrationSettings GetSelfRegistrationSettings(IConnection connection)
    {
        Query myQuery = new Query();
        myQuery.Connection = connection;
        myQuery.AddTable("TenantSelfRegistrationConfig");
        myQuery.AddFields("DefaultTeam", "DefaultTeam_Valid",
                            "DefaultStatus", "DefaultStatus_Valid",
                            "AssignRoles", "AdminSendEmailQAId",
                            "AdminSendEmailQAName", "UserSendEmailQAId", "UserSendEmailQAName");

        SelfRegistrationSettings settings = null;

        foreach (Record r in myQuery)
        {
            if (settings == null)
            {
                settings = new SelfRegistrationSettings()
                {
                    enabled = false,
                    DefaultStatus = r.tf["DefaultStatus"].FetchString(),
                    DefaultStatus_Valid = r.tf["DefaultStatus_Valid"].FetchString(),
                    DefaultTeam = r.tf["DefaultTeam"].FetchString(),
                    DefaultTeam_Valid = r.tf["DefaultTeam_Valid"].FetchString(),
                    AssignRoles = r.tf["AssignRoles"].FetchString(),
                    AdminSendEmailQAId = r.tf["AdminSendEmailQAId"].FetchString(),
                    AdminSendEmailQAName = r.tf["AdminSendEmailQAName"].FetchString(),
                    UserSendEmailQAId = r.tf["UserSendEmailQAId"].FetchString(),
                    UserSendEmailQAName = r.tf["UserSendEmailQAName"].FetchString(),
                };
            }
            else
            {
                throw new ApplicationException("Only one record is expected in the TenantSelfRegistrationConfig");
            }
        }

        return settings;
    }

    /// <summary>
    /// Combines the config-service enabled flag with the stored row. With no row, it returns a
    /// settings object that carries only enabled, for example enabled true with every other field
    /// null.
    /// </summary>
    public static SelfRegistrationSettings GetSelfRegistrationSettings(ISessionContext SessionContext)
    {
        IConfigServiceAPI api = ServiceFactory.GetService<IConfigServiceAPI>();
        bool enabled = api.GetTenantSelfRegistration(SessionContext.ApplicationID());

        SelfRegistrationSettings settings = null;
        using (IConnection connection = new Connection(SessionContext)) { settings = GetSelfRegistrationSettings(connection); }

        if (settings != null)
        {
            settings.enabled = enabled;
        }
        else
        {
            settings = new SelfRegistrationSettings() { enabled = enabled };
        }

        return settings;
    }

    /// <summary>
    /// Writes the enabled flag to the config service first, then inserts or updates the settings
    /// row. The config-service call has already happened even if the database write fails
    /// afterwards.
    /// </summary>
    public static void SaveSelfRegistrationSettings(ISessionContext SessionContext, SelfRegistrationSettings settings)
    {
        IConfigServiceAPI api = ServiceFactory.GetService<IConfigServiceAPI>();

        api.SetTenantSelfRegistration(SessionContext.ApplicationID(), SessionContext.LoginID(),
                                      SessionContext.CurrentRole(), SessionContext.SessionId(),
                                      ManagementUtils.GetBuildVersion(),
                                      settings.enabled);

        using (IConnection connection = new Connection(SessionContext))
        {

            InsertUpdate query = null;
            // Reading the row first decides between Insert and Update; only an insert sets RecId
            // and the creation fields.
            if (GetSelfRegistrationSettings(connection) == null)
            {
                query = new Insert("TenantSelfRegistrationConfig");
                query.Connection = connection;
                query.SetValue("RecId", ODB.NewGuid(SessionContext.ApplicationID()));
                query.SetValue("CreatedDateTime", DateTime.Now);
                query.SetValue("CreatedBy", SessionContext.LoginID());
            }
            else
            {
                query = new Update("TenantSelfRegistrationConfig");
                query.Connection = connection;
            }

            // Both paths stamp modification time and user, then set every settings field from the
            // values passed in.
            query.SetValue("LastModDateTime", DateTime.Now);
            query.SetValue("LastModBy", SessionContext.LoginID());

            query.SetValue("DefaultTeam_Valid", settings.DefaultTeam_Valid);
            query.SetValue("DefaultTeam", settings.DefaultTeam);

            query.SetValue("DefaultStatus_Valid", settings.DefaultStatus_Valid);
            query.SetValue("DefaultStatus", settings.DefaultStatus);

            query.SetValue("AssignRoles", settings.AssignRoles);

            query.SetValue("AdminSendEmailQAId", settings.AdminSendEmailQAId);
            query.SetValue("AdminSendEmailQAName", settings.AdminSendEmailQAName);

            query.SetValue("UserSendEmailQAId", settings.UserSendEmailQAId);
            query.SetValue("UserSendEmailQAName", settings.UserSendEmailQAName);

            query.Execute();
        }
    }

    /// <summary>
    /// Returns each StandardUserTeam row as a two-element array: RecId first, then the Team name.
    /// </summary>
    public static List<string[]> GetAvailableTeams(ISessionContext SessionContext)
    {
        var results = new List<string[]>();
        using (IConnection connection = new Connection(SessionContext))
        {
            Query myQuery = new Query();
            myQuery.Connection = connection;
            myQuery.AddTable("StandardUserTeam");
            myQuery.AddFields("RecId", "Team");

            foreach (Record r in myQuery)
            {
                results.Add(new String[] { r.tf["RecId"].FetchString(), r.tf["Team"].FetchString() });
            }
        }
        return results;
    }

    /// <summary>
    /// Returns each ProfileEmployeeStatus row as a two-element array: RecId first, then the
    /// ProfileStatus name.
    /// </summary>
    public static List<string[]> GetAvailableUserStatus(ISessionContext SessionContext)
    {
        var results = new List<string[]>();
        using (IConnection connection = new Connection(SessionContext))
        {
            Query myQuery = new Query();
            myQuery.Connection = connection;
            myQuery.AddTable("ProfileEmployeeStatus");
            myQuery.AddFields("RecId", "ProfileStatus");

            foreach (Record r in myQuery)
            {
                results.Add(new String[] { r.tf["RecId"].FetchString(), r.tf["ProfileStatus"].FetchString() });
            }
        }

        return results;
    }

    /// <summary>
    /// Returns the body text of a send-email quick action. It returns an empty string when the
    /// lookup throws, when the id names another kind of action, or when nothing is found.
    /// </summary>
    public static string PreviewQAEmail(ISessionContext SessionContext, string id)
    {
        SendEmailActionMetaData action = null;

        try
        {
            action = QuickActionsController.GetActionDefinition(id, SessionContext) as SendEmailActionMetaData;
        }
        catch (Exception)
        {
            return String.Empty; // Prevents issue with missing or deleted Quick Action
        }

        if (action != null)
        {
            return action.BodyText;
        }
        return String.Empty;
    }
}
