using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Security;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
    public partial class IPCMServiceController
    {
        private const string RoleTableRef = "Bradalin_def_role#";

        private static List<string> GetListOfRolesForUser(DataLayer.ISessionContext context, string userRecId)
        {
            var result = new List<string>();
            ITableMetaData userTable = Authorization.GetCurrentUserTable(context);
            if (userTable == null || userTable.Relationships == null)
            {
                return result;
            }

            var relationship = userTable.Relationships
                .Where(p => TableExtension.TableRefFromRelationshipKey(p.Key) == RoleTableRef)
                .Select(p => p.Value)
                .FirstOrDefault();
            if (relationship == null)
            {
                return result;
            }

            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context, false) { Connection = connection };
                var users = query.AddTable(userTable.TableRef);
                var roles = query.AddRelatedTable("roles", RoleTableRef, users, relationship.Tag, QueryJoinKind.InnerJoin);
                query.AddFields(roles.TableKey, "RecId");
                query.AddWhere(r => r.of[users.TableKey, "RecId"] == (DataValue)userRecId);
                foreach (Record r in query)
                {
                    var roleRecId = r.of[roles.TableKey, "RecId"].GetString();
                    if (!string.IsNullOrEmpty(roleRecId) && !result.Contains(roleRecId))
                    {
                        result.Add(roleRecId);
                    }
                }
            }

            return result;
        }

        private ClientRegistration GetClientRegistration(DataLayer.ISessionContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            throw new NotImplementedException();
        }

        private void UpdateDeviceRegnData(DataLayer.ISessionContext context, DeviceRegistration deviceRegistration, ClientRegistration clientRegistration)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            throw new NotImplementedException();
        }
    }
}
