/*
 * Builds the self-service announcement list. When the self-service feature is licensed, it queries
 * announcement records newest first, optionally keeps only unexpired ones and optionally caps how
 * many it returns. Each record becomes a dashboard command that shows that record. The licensed
 * and unlicensed paths both return a success result with code 0 that wraps the command list, and
 * the list is empty when the feature is unlicensed.
 */
using System;
using DataLayer;
using MetaDataDefinition;
using SaaS.WebUI.Licensing;
using ClientCommand = HEAT.SelfService.Models.Services.ClientCommand;

namespace SaaS.WebUI.SelfService
{
    public partial class SelfServiceSvc
    {
        private const string AnnouncementTableRef = "Announcement#";

        private Services.GenericResult GetAnnouncements(int count, bool activeOnly)
        {
            Dashboard.CommandList model = new Dashboard.CommandList();
            // An unlicensed tenant gets the same success shape as a licensed one, just with no
            // announcements, so callers need no separate error branch.
            if (!LicensedFeatures.SelfService)
            {
                return new Services.GenericResult { Code = 0, Data = new object[] { model } };
            }

            using (var connection = new Connection(SessionContext))
            {
                var query = new ObjectQuery(SessionContext) { Connection = connection };
                ObjectTable table = query.AddTable(AnnouncementTableRef);
                ObjectField recId = query.AddField(table.TableKey, "RecId");
                ObjectField subject = query.AddField(table.TableKey, "Subject");
                ObjectField body = query.AddField(table.TableKey, "Body");
                ObjectField created = query.AddField(table.TableKey, "CreatedDateTime");
                if (activeOnly)
                {
                    DateTime now = DateTime.UtcNow;
                    // A missing expiration date counts as never expiring, and the cut-off is the
                    // UTC time at the moment the query is built.
                    query.AddWhere(r => r.of[table, "ExpirationDate"] == null || r.of[table, "ExpirationDate"] > now);
                }
                // Zero or a negative count means no limit; with count 5, only the five newest by
                // CreatedDateTime are returned.
                if (count > 0)
                {
                    query.Top = count;
                }
                query.AddOrderBy(r => r.of[created], OrderByDirection.Descending, true);

                foreach (Record r in query)
                {
                    string id = r.of[recId].GetString();
                    // A null subject or body becomes an empty string before HTML is stripped. The
                    // RecId goes both into the ShowRecord command data and into the extra object,
                    // and the scope names the announcement workspace tab, giving
                    // "TabByObjectRef:Announcement#:ObjectWorkspace".
                    model.AddCommand(StripHTML(r.of[subject].GetString() ?? ""), StripHTML(r.of[body].GetString() ?? ""), new ClientCommand
                    {
                        CommandId = "ShowRecord",
                        Confirmation = null,
                        Scope = "TabByObjectRef:" + AnnouncementTableRef + ":ObjectWorkspace",
                        CommandData = new Services.JSObject { { "RecId", id } }
                    },
                    new Services.JSObject
                    {
                        { "RecId", id }
                    });
                }
            }

            return new Services.GenericResult { Code = 0, Data = new object[] { model } };
        }
    }
}
