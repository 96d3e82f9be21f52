/*
 * Reads and maintains API key records, their optional per-computer restrictions, key groups and
 * the session linked to a key, each public method opening its own Connection from the session
 * context unless one is passed in. Read paths build a Query on the Bradalin_data_api_key table,
 * take the first matching row, and then resolve the linked user and role display names with
 * follow-up queries on the same connection. Write paths (insert, update, toggle, delete) clear any
 * session attached to the key through SessionInfo.CleanUpSessionRecord where they load or receive
 * one. Insert and update rewrite the key's computer list through UpdateComputers inside one
 * transaction. AttachSession stores a session id on the key row, which GetAPIKey joins on when
 * session info is requested.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition;
using DataLayer;
using static DataLayer.QuerySyntax;

namespace DataLayer.Security.APIKeys
{
    /// <summary>
    /// Stateless static helpers; every method takes the context or connection it needs, so calls
    /// need no particular order except that AttachSession expects the key row to exist already.
    /// </summary>
    public static class APIKeysManagement
    {
        public const int _RSA_Strength = 512;

        /// <summary>
        /// Returns every API key, not only those of one group, as rows of five strings: RecId,
        /// Description, a readable summary of user, role and computer limits, "true" or "false" for
        /// Activated, and GroupName.
        /// </summary>
        public static List<string[]> GetAPIKeysByGroup(ISessionContext context)
        {
            List<string[]> keys = new List<string[]>();
            using (IConnection conn = new Connection(context))
            {
                Query query = new Query() { Connection = conn };
                using (query)
                {
                    query.AddTable(new Table("Bradalin_data_api_key", "apikey", null, null, null));
                    // Left outer join so keys with no computer rows still appear; their COUNT over
                    // the null PCId column then comes back as 0.
                    query.AddJoin("apikey", new Table("Bradalin_data_api_key_pc", "pcs", null, null, null), QueryJoinKind.LeftOuter, r => r.tf["apikey.RecId"] == r.tf["pcs.APIKeyID"]);
                    query.AddFields("apikey.RecId",
                                    "apikey.Description",
                                    "apikey.UserRecId",
                                    "apikey.RoleRecId",
                                    "apikey.InternalCodeTag",
                                    "apikey.GroupName",
                                    "apikey.Activated");
                    // Computers holds the number of computer rows per key, which is why every
                    // other selected column is listed in GROUP BY below.
                    query.AddField("COUNT(pcs.PCId)", "Computers");
                    
                    // Grouping by all seven selected key columns yields exactly one row per key;
                    // dropping any of them from the GROUP BY while it stays selected would make
                    // the query invalid.
                    query.AddGroupBy(r => r.tf["apikey.RecId"]);
                    query.AddGroupBy(r => r.tf["apikey.Description"]);
                    query.AddGroupBy(r => r.tf["apikey.UserRecId"]);
                    query.AddGroupBy(r => r.tf["apikey.RoleRecId"]);
                    query.AddGroupBy(r => r.tf["apikey.InternalCodeTag"]);
                    query.AddGroupBy(r => r.tf["apikey.GroupName"]);
                    query.AddGroupBy(r => r.tf["apikey.Activated"]);

                    Dictionary<string, string> userNameCache = new Dictionary<string, string>();
                    Dictionary<string, string> roleNameCache = new Dictionary<string, string>();
                    foreach (Record rec in query)
                    {
                        string extraInfo = string.Empty;
                        int numberOfComputers = 0;
                        // A null count leaves numberOfComputers at 0, so no computer limit text is
                        // added for that key.
                        if (!rec.tf["Computers"].IsNull())
                        {
                            numberOfComputers = rec.tf["Computers"].FetchInt().Value;
                        }

                        string userName = null;
                        // An empty or null UserRecId skips the lookup and also the whole "on
                        // behalf of" text further down.
                        string userRecId = rec.tf["apikey.UserRecId"].FetchString();
                        if (!string.IsNullOrEmpty(userRecId))
                        {
                            if (userNameCache.ContainsKey(userRecId))
                            {
                                userName = userNameCache[userRecId];
                            }
                            else
                            {
                                string userLoginId;
                                userName = GetUserNameById(userRecId, conn, out userLoginId);
                            }
                        }

                        string roleName = null;
                        string roleRecId = rec.tf["apikey.RoleRecId"].FetchString();
                        if (!string.IsNullOrEmpty(roleRecId))
                        {
                            if (roleNameCache.ContainsKey(roleRecId))
                            {
                                roleName = roleNameCache[roleRecId];
                            }
                            else
                            {
                                string roleId;
                                roleName = GetRoleNameById(roleRecId, conn, out roleId);
                            }
                        }

                        // The role part is only appended when a user is set; a key with a role but
                        // no user gets no user or role text. If the user lookup found nothing,
                        // userName is null and string.Format writes it as empty.
                        if (!string.IsNullOrEmpty(userRecId))
                        {
                            extraInfo = string.Format("API Key used on behalf of {0} ", userName);
                            if (!string.IsNullOrEmpty(roleRecId))
                            {
                                extraInfo += string.Format("in the role {0}.", roleName);
                            }
                        }
                        // Example: a key joined to 3 computer rows gets "Limited to be used only
                        // from 3 computers" appended after any user and role text.
                        if (numberOfComputers > 0)
                        {
                            extraInfo += string.Format("Limited to be used only from {0} computers", numberOfComputers);
                        }

                        // A null Activated column is reported as "false", the same as an explicit
                        // false.
                        string activated = "false";
                        if (!rec.tf["apikey.Activated"].IsNull())
                        {
                            if (rec.tf["apikey.Activated"].FetchBool().Value)
                            {
                                activated = "true";
                            }
                        }

                        // Column order here is what callers index into: 0 RecId, 1 Description, 2
                        // summary text, 3 activated flag, 4 GroupName.
                        string[] row = new string[] { rec.tf["apikey.RecId"].FetchString(),
                                                  rec.tf["apikey.Description"].FetchString(),
                                                  extraInfo,
                                                  activated,
                                                  rec.tf["apikey.GroupName"].FetchString()};
                        keys.Add(row);
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Returns every key group as a two-element row of Name then Description, unfiltered and in
        /// the order the query yields them.
        /// </summary>
        public static List<string[]> GetAPIKeyGroups(ISessionContext context)
        {
            List<string[]> groups = new List<string[]>();
            using (IConnection conn = new Connection(context))
            {
                Query query = new Query() { Connection = conn };
                using (query)
                {
                    // A null alias means fields are referenced by their bare column names, as in
                    // AddFields below.
                    query.AddTable(new Table("Bradalin_data_api_key_group", null, null, null, null));
                    query.AddFields("Name", "Description");
                    foreach (Record rec in query)
                    {
                        string[] row = new string[] { rec.tf["Name"].FetchString(), rec.tf["Description"].FetchString() };
                        groups.Add(row);
                    }
                }
            }

            return groups;
        }

        /// <summary>
        /// Resolves a user RecId to its DisplayName, also returning the LoginID; both stay null
        /// when the user table cannot be determined or no row matches.
        /// </summary>
        private static string GetUserNameById(string recId, IConnection connection, out string loginId)
        {
            loginId = null;
            // The user may live in one of several tables, so the table is looked up by RecId
            // first; a null result means no known user and ends the lookup early.
            string tableName = IdentityStore.GetCurrentUserTableNameByRecId(recId, connection);
            if (tableName == null)
            {
                return null;
            }

            Query query = new Query() { Connection = connection };
            using (query)
            {
                query.AddTable(new Table(tableName, null, null, null, null));
                query.AddFields("DisplayName", "LoginID");
                query.AddWhere(r => r.tf["RecId"] == recId);
                // Only the first matching row is used; returning inside the loop stops enumeration
                // before any further rows.
                foreach (Record rec in query)
                {
                    loginId = rec.tf["LoginID"].FetchString();
                    return rec.tf["DisplayName"].FetchString();
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a role RecId against Bradalin_def_role, returning DisplayName and setting
        /// roleId to the RoleID; both are null when no role matches.
        /// </summary>
        private static string GetRoleNameById(string recId, IConnection connection, out string roleId)
        {
            Query query = new Query() { Connection = connection };
            using (query)
            {
                query.AddTable(new Table("Bradalin_def_role", null, null, null, null));
                query.AddField("DisplayName");
                query.AddField("RoleID");
                query.AddWhere(r => r.tf["RecId"] == recId);
                foreach (Record rec in query)
                {
                    roleId = rec.tf["RoleID"].FetchString();
                    return rec.tf["DisplayName"].FetchString();
                }
            }
            roleId = null;
            return null;
        }

        /// <summary>
        /// Convenience overload that opens its own connection and passes the context's
        /// ApplicationID as the tenant id used when building SessionInfo.
        /// </summary>
        public static APIKeyData GetAPIKey(string recId, ISessionContext context, bool includeSessionInfo, out string loginId, out string roleId)
        {
            using (IConnection conn = new Connection(context))
            {
                return GetAPIKey(recId, context.ApplicationID(), conn, includeSessionInfo, out loginId, out roleId);
            }
        }

        /// <summary>
        /// Loads the first key whose GroupName equals the given name, with user and role display
        /// names resolved; unlike GetAPIKey it never fills SessionInfo or the Computers list.
        /// Returns null when no key matches.
        /// </summary>
        public static APIKeyData GetAPIKeyByGroupName(string groupName, IConnection connection, out string loginId, out string roleId)
        {
            loginId = null;
            roleId = null; 
            APIKeyData key = null;

            Query query = new Query() { Connection = connection };

            using (query)
            {
                query.AddTable(new Table("Bradalin_data_api_key", "apikey", null, null, null));

                query.AddFields("apikey.RecId",
                                "apikey.Description",
                                "apikey.UserRecId",
                                "apikey.RoleRecId",
                                "apikey.InternalCodeTag",
                                "apikey.GroupName",
                                "apikey.Activated");

                // Several keys can share a group name; the loop below keeps only the first row
                // returned and breaks.
                query.AddWhere(r => r.tf["apikey.GroupName"] == groupName);
                foreach (Record rec in query)
                {
                    // RoleRecId is trimmed so padded values from the column still compare and look
                    // up correctly; a null column stays null rather than being trimmed.
                    key = new APIKeyData()
                    {
                        Activated = rec.tf["apikey.Activated"].IsNull() ? false : rec.tf["apikey.Activated"].FetchBool().Value,
                        Description = rec.tf["apikey.Description"].FetchString(),
                        GroupName = rec.tf["apikey.GroupName"].FetchString(),
                        InternalCodeTag = rec.tf["apikey.InternalCodeTag"].FetchString(),
                        RecId = rec.tf["apikey.RecId"].FetchString(),
                        RoleRecId = rec.tf["apikey.RoleRecId"].IsNull() ? null : rec.tf["apikey.RoleRecId"].FetchString().Trim(),
                        UserRecId = rec.tf["apikey.UserRecId"].FetchString(),
                        SessionInfo = null
                    };

                    break;
                }

                // With no match the out parameters stay null as assigned at the top.
                if (key == null)
                {
                    return null;
                }

                // loginId and roleId are only filled when the key actually references a user or
                // role; otherwise they keep their initial null.
                if (!string.IsNullOrEmpty(key.UserRecId))
                {
                    key.UserDisplayName = GetUserNameById(key.UserRecId, connection, out loginId);
                }

                if (!string.IsNullOrEmpty(key.RoleRecId))
                {
                    key.RoleDisplayName = GetRoleNameById(key.RoleRecId, connection, out roleId);
                }

                return key;
            }
        }

        /// <summary>
        /// Loads one key by RecId with its user and role names and its computer list, and
        /// optionally the session linked through apikey.SessionId. Returns null when the RecId does
        /// not exist.
        /// </summary>
        public static APIKeyData GetAPIKey(string recId, string tenantId, IConnection connection, bool includeSessionInfo, out string loginId, out string roleId)
        {
            // Out parameters are assigned up front because both early returns and keys without a
            // user or role must still leave them set.
            loginId = null;
            roleId = null;

            APIKeyData key = null;

            Query query = new Query() { Connection = connection };
            
            using (query)
            {
                query.AddTable(new Table("Bradalin_data_api_key", "apikey", null, null, null));

                query.AddFields("apikey.RecId",
                                "apikey.Description",
                                "apikey.UserRecId",
                                "apikey.RoleRecId",
                                "apikey.InternalCodeTag",
                                "apikey.GroupName",
                                "apikey.Activated");

                query.AddWhere(r => r.tf["apikey.RecId"] == recId);

                // The session join is optional so callers that only need key data avoid reading
                // the secondary session table.
                if (includeSessionInfo)
                {
                    // Left outer join keeps the key row when no session is linked; the sec columns
                    // are then null, which the SessionId check below relies on.
                    query.AddJoin("apikey",
                                    new Table("Bradalin_ops_session_secondary_key", "sec WITH(NOLOCK)", null, null, null),
                                    QueryJoinKind.LeftOuter,
                                    r => r.tf["apikey.SessionId"] == r.tf["sec.SessionId"]);
                    query.AddFields("sec.SessionId",
                                    "sec.LoginId",
                                    "sec.Expiration",
                                    "sec.RenewStart",
                                    "sec.SecondaryEncryptionKey",
                                    "sec.IPCMKey1",
                                    "sec.IPCMKey2",
                                    "sec.DBRevision",
                                    "sec.BuildVersion",
                                    "sec.TZOffset",
                                    "sec.Timezone",
                                    "sec.Role",
                                    "sec.Perks",
                                    "sec.IsAnonymous",
                                    "sec.IsSelfService",
                                    "sec.SsoLoginId",
                                    "sec.AuthProviderName",
                                    "sec.IsTempPassword",
                                    "sec.Version",
                                    "sec.Hash");
                }

                foreach (Record rec in query)
                {
                    // RecId is taken from the argument rather than the row, since the WHERE clause
                    // guarantees they are equal.
                    key = new APIKeyData()
                    {
                        Activated = rec.tf["apikey.Activated"].IsNull() ? false : rec.tf["apikey.Activated"].FetchBool().Value,
                        Description = rec.tf["apikey.Description"].FetchString(),
                        GroupName = rec.tf["apikey.GroupName"].FetchString(),
                        InternalCodeTag = rec.tf["apikey.InternalCodeTag"].FetchString(),
                        RecId = recId,
                        RoleRecId = rec.tf["apikey.RoleRecId"].IsNull() ? null : rec.tf["apikey.RoleRecId"].FetchString().Trim(),
                        UserRecId = rec.tf["apikey.UserRecId"].FetchString(),
                        SessionInfo = null
                    };

                    // SessionInfo is built only when it was requested and the join found a
                    // session; otherwise it stays null, which the write methods test before
                    // cleaning up a session.
                    if (includeSessionInfo && !rec.tf["sec.SessionId"].IsNull())
                    {
                        // Expiration and RenewStart are stored as tick counts and rebuilt as UTC
                        // DateTime values; the other numeric and boolean session columns are read
                        // with .Value, so they are expected to be non-null whenever a session row
                        // exists.
                        key.SessionInfo = new SessionInfo(tenantId,
                            rec.tf["sec.SessionId"].GetString(),
                            rec.tf["sec.LoginId"].GetString(),
                            new SecondaryKeyInfo()
                            {
                                Expiration = new DateTime(rec.tf["sec.Expiration"].FetchLong().Value, DateTimeKind.Utc),
                                RenewStart = new DateTime(rec.tf["sec.RenewStart"].FetchLong().Value, DateTimeKind.Utc),
                                Value = rec.tf["sec.SecondaryEncryptionKey"].FetchString(),
                                IPCMKey1 = rec.tf["sec.IPCMKey1"].FetchString(),
                                IPCMKey2 = rec.tf["sec.IPCMKey2"].FetchString(),
                                DBRevision = rec.tf["sec.DBRevision"].FetchInt().Value,
                                BuildVersion = rec.tf["sec.BuildVersion"].FetchString(),
                                TZOffset = rec.tf["sec.TZOffset"].FetchInt().Value,
                                Timezone = rec.tf["sec.Timezone"].FetchString(),
                                Role = rec.tf["sec.Role"].FetchString(),
                                Perks = rec.tf["sec.Perks"].FetchInt().Value,
                                IsAnonymous = rec.tf["sec.IsAnonymous"].FetchBool().Value,
                                IsSelfService = rec.tf["sec.IsSelfService"].FetchBool().Value,
                                SsoLoginId = rec.tf["sec.SsoLoginId"].FetchString(),
                                AuthProviderName = rec.tf["sec.AuthProviderName"].FetchString(),
                                IsTempPassword = rec.tf["sec.IsTempPassword"].FetchBool().Value,
                                Version = rec.tf["sec.Version"].FetchInt().Value,
                                Hash = rec.tf["sec.Hash"].FetchString()
                            });
                    }

                    break;
                }

                // No row means the key does not exist; returning here skips the user, role and
                // computer queries.
                if (key == null)
                {
                    return null;
                }

                // Each display name lookup runs on the same connection after the key query has
                // been disposed.
                if (!string.IsNullOrEmpty(key.UserRecId))
                {
                    key.UserDisplayName = GetUserNameById(key.UserRecId, connection, out loginId);
                }

                if (!string.IsNullOrEmpty(key.RoleRecId))
                {
                    key.RoleDisplayName = GetRoleNameById(key.RoleRecId, connection, out roleId);
                }

                // Computer restrictions are read separately; each Bradalin_data_api_key_pc row for
                // this key becomes one entry in key.Computers.
                Query computerQuery = new Query() { Connection = connection };
                using (computerQuery)
                {
                    computerQuery.AddTable(new Table("Bradalin_data_api_key_pc", "apipcs", null, null, null));
                    computerQuery.AddWhere(r => r.tf["apipcs.APIKeyID"] == recId);
                    computerQuery.AddFields("apipcs.PCId");

                    foreach (Record rec in computerQuery)
                    {
                        // The stored PCId is carried as IPAddress; RecId is a fresh GUID and Name
                        // a fixed "pc" because the table holds only the PCId.
                        ComputerData pc = new ComputerData()
                        {
                            RecId = ODB.NewGuid(),
                            IPAddress = rec.tf["apipcs.PCId"].FetchString(),
                            Name = "pc"
                        };
                        key.Computers.Add(pc);
                    }
                    return key;
                }
            }
        }

        /// <summary>
        /// Flips the Activated flag of a key and drops any session currently attached to it, so a
        /// toggled key must establish a new session.
        /// </summary>
        public static void ActivateAPIKey(string recId, ISessionContext context)
        {
            using (IConnection conn = new Connection(context))
            {
                string loginId;
                string roleId;
                // Session info is requested so the attached session, if any, can be found and
                // cleaned up before the flag changes.
                APIKeyData data = GetAPIKey(recId, context.ApplicationID(), conn, true, out loginId, out roleId);
                if (data.SessionInfo != null)
                {
                    SessionInfo.CleanUpSessionRecord(context.ApplicationID(), data.SessionInfo.SessionId);
                }
                Update update = new Update("Bradalin_data_api_key") { Connection = conn };
                using (update)
                {
                    update.AddWhere(r => r.tf["RecId"] == recId);
                    // Writes the negation of the value just read, so calling this twice restores
                    // the original state.
                    update.SetValue("Activated", !data.Activated);
                    update.Execute();
                }
            }
        }

        /// <summary>
        /// Removes a key after cleaning up its attached session; keys referenced by the soft
        /// account-lock setting are refused with an exception.
        /// </summary>
        public static void DeleteAPIKey(string recId, ISessionContext context)
        {
            using (IConnection conn = new Connection(context))
            {
                string loginId;
                string roleId;
                // The session cleanup runs before the in-use check, so a refused delete has still
                // cleared the key's session.
                APIKeyData data = GetAPIKey(recId, context.ApplicationID(), conn, true, out loginId, out roleId);
                if (data.SessionInfo != null)
                {
                    SessionInfo.CleanUpSessionRecord(context.ApplicationID(), data.SessionInfo.SessionId);
                }

                // Uses the connection overload so the setting is read on the already open
                // connection.
                if (APIKeysManagement.IsAPIKeyUsed(recId, conn))
                {
                    throw new Exception("API key is in use and cannot be deleted.");
                }

                Delete update = new Delete("Bradalin_data_api_key") { Connection = conn };
                using (update)
                {
                    update.AddWhere(r => r.tf["RecId"] == recId);
                    update.Execute();
                }
            }
        }

        /// <summary>
        /// Verifies if the soft account-lock feature is in use while being associated to some API key.
        /// </summary>
        public static Boolean IsAPIKeyUsed(String recId, ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            {
                return IsAPIKeyUsed(recId, conn);
            }
        }

        /// <summary>
        /// Verifies if the soft account-lock feature is in use while being associated to some API key.
        /// </summary>
        public static Boolean IsAPIKeyUsed(String recId, IConnection connection)
        {
        
            // Reads the SoftAccountLockingAPIKey value from the SoftLock section of system
            // settings; a missing setting yields null and the method returns false.
            var softLockApiKey = SystemSettingsController.Get(connection, "SoftLock", "SoftAccountLockingAPIKey");

            // Comparison ignores case, so a setting of "ABC" matches a recId of "abc".
            return softLockApiKey != null &&  String.Compare(softLockApiKey.ToString(), recId, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Inserts the key row and its computer rows on one connection within a single transaction;
        /// the caller supplies RecId and every other column value.
        /// </summary>
        public static void InsertAPIKey(APIKeyData key, ISessionContext context)
        {
            using (IConnection conn = new Connection(context))
            {
                // The key row and the computer rows share this transaction, so they are committed
                // together.
                ITransaction trans = conn.StartTransaction();

                using (Insert keyInsert = new Insert("Bradalin_data_api_key") { Connection = conn })
                {
                    keyInsert.SetValue("RecId", key.RecId);
                    keyInsert.SetValue("Description", key.Description);
                    keyInsert.SetValue("UserRecId", key.UserRecId);
                    keyInsert.SetValue("RoleRecId", key.RoleRecId);
                    keyInsert.SetValue("InternalCodeTag", key.InternalCodeTag);
                    keyInsert.SetValue("GroupName", key.GroupName);
                    keyInsert.SetValue("Activated", key.Activated);
                    keyInsert.Execute();

                    // Runs before Commit so the computer rows are part of the same transaction as
                    // the key row.
                    UpdateComputers(key, conn);

                    // Commit is only reached if the insert and every computer write succeeded.
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Overwrites all editable columns of the key identified by key.RecId, detaches its session
        /// and replaces its computer list, within one transaction.
        /// </summary>
        public static void UpdateAPIKey(APIKeyData key, ISessionContext context)
        {
            using (IConnection conn = new Connection(context))
            {
                ITransaction trans = conn.StartTransaction();

                // Only a SessionInfo already present on the passed object is cleaned up; no fresh
                // lookup is made here.
                if (key.SessionInfo != null)
                {
                    SessionInfo.CleanUpSessionRecord(context.ApplicationID(), key.SessionInfo.SessionId);
                }

                Update update = new Update("Bradalin_data_api_key") { Connection = conn };
                using (update)
                {
                    update.SetValue("Description", key.Description);
                    update.SetValue("UserRecId", key.UserRecId);
                    update.SetValue("RoleRecId", key.RoleRecId);
                    update.SetValue("InternalCodeTag", key.InternalCodeTag);
                    update.SetValue("GroupName", key.GroupName);
                    update.SetValue("Activated", key.Activated);
                    update.SetValue("SessionID", null); //setting it to null in case of an activated-toggle-hit
                    update.AddWhere(r => r.tf["RecId"] == key.RecId);
                    update.Execute();

                    UpdateComputers(key, conn);

                    trans.Commit();
                    update.Dispose();
                }
            }
        }

        /// <summary>
        /// Links a session to an existing key by storing its SessionId on the key row and on the
        /// passed object, which is returned; GetAPIKey later finds the session through this column.
        /// </summary>
        public static APIKeyData AttachSession(APIKeyData key, SessionInfo sessionInfo, IConnection connection)
        {
            Update update = new Update("Bradalin_data_api_key") { Connection = connection };
            using (update)
            {
                update.SetValue("SessionID", sessionInfo.SessionId);
                update.AddWhere(r => r.tf["RecId"] == key.RecId);
                update.Execute();

                key.SessionInfo = sessionInfo;
                return key;
            }
        }

        /// <summary>
        /// Saves a key group: a null or empty oldName inserts a new group, otherwise the group
        /// named oldName is updated, which also renames it to newName.
        /// </summary>
        public static void SaveAPIKeyGroup(string oldName, string newName, string description, ISessionContext context)
        {
            using (IConnection conn = new Connection(context))
            {
                InsertUpdate update;

                // Insert and Update share the InsertUpdate base, so the SetValue and Execute calls
                // below serve both cases.
                if (string.IsNullOrEmpty(oldName))
                {
                    update = new Insert("Bradalin_data_api_key_group") { Connection = conn };
                }
                else
                {
                    // Update needs a WHERE clause; the update object is disposed before rethrowing
                    // if adding it fails.
                    update = new Update("Bradalin_data_api_key_group") { Connection = conn };
                    try
                    {
                        ((Update)update).AddWhere(r => r.tf["Name"] == oldName);
                    }
                    catch (Exception ex)
                    {
                        update.Dispose();
                        throw ex;
                    }
                }

                try
                {
                    // The update is disposed on both the success and the failure path, since it is
                    // not wrapped in a using block.
                    update.SetValue("Name", newName);
                    update.SetValue("Description", description);
                    update.Execute();
                    update.Dispose();
                }
                catch (Exception ex)
                {
                    update.Dispose();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Replaces the stored computer list of a key with key.Computers: all existing rows for the
        /// key are deleted, then one row is inserted per entry, so an empty list removes every
        /// restriction.
        /// </summary>
        static private void UpdateComputers(APIKeyData key, IConnection conn)
        {
            Delete delete = new Delete("Bradalin_data_api_key_pc") { Connection = conn };

            using (delete)
            {
                // Deleting first means the result matches key.Computers exactly, with no leftovers
                // from the previous list.
                delete.AddWhere(r => r.tf["APIKeyId"] == key.RecId);
                delete.Execute();

                foreach (var comp in key.Computers)
                {
                    using (Insert insert = new Insert("Bradalin_data_api_key_pc") { Connection = conn })
                    {
                        insert.SetValue("APIKeyId", key.RecId);
                        // The computer's IPAddress is stored as PCId, matching how GetAPIKey reads
                        // PCId back into IPAddress.
                        insert.SetValue("PCId", comp.IPAddress);
                        insert.Execute();
                        insert.Dispose();
                    }
                }
            }
        }
    }
}
