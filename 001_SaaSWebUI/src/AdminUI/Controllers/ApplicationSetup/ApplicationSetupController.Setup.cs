/*
 * Setup screens for incident classification, change advisory boards, users and request-offering
 * names. CAB membership is a link between the users table and "ContactGroup#". LoadCabUsers
 * follows the relationship that the CAB metadata points at the users table. Linking an employee
 * and saving a CAB both end by reloading the member list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    static partial class ApplicationSetupController
    {
        private const string CabTableRef = "ContactGroup#";
        private const string RequestOfferingTable = "ServiceReqTemplate";

        /// <summary>
        /// Services and categories are loaded on one shared connection.
        /// </summary>
        public static object LoadIncidentClassification(ISessionContext ctx)
        {
            using (IConnection conn = new Connection(ctx))
            {
                return new
                {
                    services = ApplicationSetupGenericController.GetListItems<ServiceProvided>(conn, ctx, false),
                    categories = ApplicationSetupGenericController.GetListItems<ServiceCategory>(conn, ctx, false)
                };
            }
        }

        /// <summary>
        /// Errors reported by Execute throw before Commit, so a failed link is never committed. On
        /// success the refreshed member list of the CAB is returned.
        /// </summary>
        public static object LinkEmployeeToCAB(string empId, string cabId, ISessionContext sessionContext)
        {
            using (ObjectTransaction t = new ObjectTransaction(sessionContext))
            {
                t.AddLink(true, GetUsersTableRef(sessionContext), empId, CabTableRef, cabId, "");
                IExecuteAction actionService = new ExecuteAction();
                SaveAndActionResponse response = new SaveAndActionResponse();
                t.Execute(response.errors, actionService, response);

                if (response.errors.HasErrors())
                {
                    throw new Exception(response.errors.GetMessageText());
                }
                t.Commit();
            }

            return LoadCabUsers(cabId, sessionContext);
        }

        public static object FindChangeApprovalBoardUsers(string searchType, string value, ISessionContext sessionContext)
        {
            string field;
            // Matching is case-insensitive: "email" searches PrimaryEmail, "login" searches
            // LoginID, and anything else, including null, searches DisplayName.
            switch ((searchType ?? string.Empty).ToLowerInvariant())
            {
                case "email":
                    field = "PrimaryEmail";
                    break;
                case "login":
                    field = "LoginID";
                    break;
                default:
                    field = "DisplayName";
                    break;
            }

            var result = new List<string[]>();
            using (var connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext, false) { Connection = connection, Top = 100 };
                var users = query.AddTable(GetUsersTableRef(sessionContext));
                query.AddFields(users.TableKey, "RecId", "DisplayName", "PrimaryEmail", "LoginID");
                // Prefix match: ("email", "jo") keeps users whose PrimaryEmail is LIKE "jo%". An
                // empty value adds no filter.
                if (!string.IsNullOrEmpty(value))
                {
                    query.AddWhere(r => SQLFunctions.Like(r.of[users.TableKey, field], (DataValue)(value + "%")));
                }
                // At most 100 users are returned, sorted by display name. Each row is [RecId,
                // DisplayName, PrimaryEmail, LoginID].
                query.AddOrderBy(r => r.of[users.TableKey, "DisplayName"], OrderByDirection.Ascending, true);
                foreach (Record r in query)
                {
                    result.Add(new[]
                    {
                        r.of[users.TableKey, "RecId"].GetString(),
                        r.of[users.TableKey, "DisplayName"].GetString(),
                        r.of[users.TableKey, "PrimaryEmail"].GetString(),
                        r.of[users.TableKey, "LoginID"].GetString()
                    });
                }
            }

            return result;
        }

        public static object LoadChangeApprovalBoardData(ISessionContext sessionContext)
        {
            // Keeps only groups whose GroupType is "Change Advisory Board", ignoring case. Members
            // are then loaded with a separate query per CAB.
            var cabs = ApplicationSetupGenericController.GetListItems<CAB>(sessionContext, true)
                .Where(c => string.Equals(c.GroupType, "Change Advisory Board", StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var cab in cabs)
            {
                cab.users = LoadCabUsers(cab.id, sessionContext);
            }

            return new
            {
                cabs = cabs,
                changeTypes = ApplicationSetupGenericController.GetListItems<ChangeType>(sessionContext, true)
            };
        }

        public static object SaveCAB(ISessionContext ctx, CAB item)
        {
            // Members are reloaded using the id returned by the save, so a newly created CAB gets
            // its id before the lookup.
            var saved = ApplicationSetupGenericController.SaveListItem(ctx, item);
            saved.users = LoadCabUsers(saved.id, ctx);
            return saved;
        }

        /// <summary>
        /// Whitespace-only names are rejected. The trimmed name is written to the offering row
        /// matched by RecId, with LastModBy and the UTC time stamped.
        /// </summary>
        public static void RenameRequestOffering(ISessionContext ctx, string offeringId, string newName)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArgumentException("The offering name cannot be empty.", nameof(newName));
            }

            using (var connection = new Connection(ctx))
            {
                var update = new Update(RequestOfferingTable) { Connection = connection };
                update.SetValue("Name", newName.Trim());
                update.SetValue("LastModBy", ctx.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)offeringId);
                update.Execute();
            }
        }

        public static object LoadUsersData(ISessionContext ctx)
        {
            return new
            {
                users = ApplicationSetupGenericController.GetListItems<EmployeeInfo>(ctx, true),
                teams = GetTeams(ctx)
            };
        }

        public static string SaveUser(EmployeeInfo userData, ISessionContext ctx)
        {
            // Returns only the id of the saved user.
            return ApplicationSetupGenericController.SaveListItem(ctx, userData).id;
        }

        /// <summary>
        /// Returns an empty list when cabId is empty, or when the CAB metadata has no relationship
        /// to the users table.
        /// </summary>
        private static List<string[]> LoadCabUsers(string cabId, ISessionContext sessionContext)
        {
            var result = new List<string[]>();
            if (string.IsNullOrEmpty(cabId))
            {
                return result;
            }

            string usersTableRef = GetUsersTableRef(sessionContext);
            var cabMeta = Meta.Readonly.Get<ITableMetaData>(CabTableRef, sessionContext);
            var relationship = cabMeta?.Relationships?
                .Where(p => string.Equals(TableExtension.TableRefFromRelationshipKey(p.Key), usersTableRef, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Value)
                .FirstOrDefault();
            if (relationship == null)
            {
                return result;
            }

            using (var connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext, false) { Connection = connection };
                var cab = query.AddTable(CabTableRef);
                // The inner join through the relationship tag returns only users linked to this
                // CAB. Each row is [RecId, DisplayName, PrimaryEmail].
                var users = query.AddRelatedTable("members", usersTableRef, cab, relationship.Tag, QueryJoinKind.InnerJoin);
                query.AddFields(users.TableKey, "RecId", "DisplayName", "PrimaryEmail");
                query.AddWhere(r => r.of[cab.TableKey, "RecId"] == (DataValue)cabId);
                foreach (Record r in query)
                {
                    result.Add(new[]
                    {
                        r.of[users.TableKey, "RecId"].GetString(),
                        r.of[users.TableKey, "DisplayName"].GetString(),
                        r.of[users.TableKey, "PrimaryEmail"].GetString()
                    });
                }
            }

            return result;
        }
    }
}
