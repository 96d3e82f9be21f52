/*
 * Manages SocialGroups rows and their SocialGroupMembers rows, with each public method opening its
 * own connection. Each method writes first, then ReadGroups reloads the affected group or all
 * groups. ReadGroups loads members with one query per group and sets IsMember for the supplied
 * member id. AddMember is the only insert path for memberships and skips ids already present,
 * ignoring case. Member profiles are built by FeedController.ReadProfiles, keyed by contact RecId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.SocialIT
{
    public static class GroupController
    {
        private const string GroupsTable = "SocialGroups";
        private const string MembersTable = "SocialGroupMembers";

        public static Group InsertGroup(ISessionContext sessionContext, string name, string description, string ownerId, bool isSystem)
        {
            // Only the name is required: whitespace-only names are rejected, and other names are
            // stored trimmed.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException(S._S("Group name must be defined."));
            }

            using (var conn = new Connection(sessionContext))
            {
                // The new RecId and one shared timestamp are fixed before the insert, so the row,
                // the owner's membership and the read-back all use the same values.
                string recId = ODB.NewGuid(sessionContext.ApplicationID());
                DateTime now = DateTime.UtcNow;
                using (var insert = new Insert(GroupsTable) { Connection = conn })
                {
                    insert.SetValue("RecId", recId);
                    insert.SetValue("Name", name.Trim());
                    insert.SetValue("Description", description);
                    insert.SetValue("OwnerId", ownerId);
                    insert.SetValue("IsSystem", isSystem);
                    insert.SetValue("CreatedBy", sessionContext.LoginID());
                    insert.SetValue("CreatedDateTime", now);
                    insert.SetValue("LastModBy", sessionContext.LoginID());
                    insert.SetValue("LastModDateTime", now);
                    insert.Execute();
                }

                // The owner becomes the first member; with no owner the group starts empty, and
                // IsMember on the result is false.
                if (!string.IsNullOrEmpty(ownerId))
                {
                    AddMember(sessionContext, conn, recId, ownerId);
                }

                return ReadGroups(conn, r => r.tf["RecId"] == recId, ownerId).FirstOrDefault();
            }
        }

        public static Group UpdateGroup(ISessionContext sessionContext, string groupId, string name, string description, string ownerId, bool isSystem)
        {
            using (var conn = new Connection(sessionContext))
            {
                using (var update = new Update(GroupsTable) { Connection = conn })
                {
                    // Every column is overwritten, so null arguments clear Name, Description or
                    // OwnerId; an unknown groupId changes nothing and returns null.
                    update.SetValue("Name", name == null ? null : name.Trim());
                    update.SetValue("Description", description);
                    update.SetValue("OwnerId", ownerId);
                    update.SetValue("IsSystem", isSystem);
                    update.SetValue("LastModBy", sessionContext.LoginID());
                    update.SetValue("LastModDateTime", DateTime.UtcNow);
                    update.AddWhere(r => r.tf["RecId"] == groupId);
                    update.Execute();
                }

                // IsMember on the result is computed for the new ownerId, not for the current
                // login.
                return ReadGroups(conn, r => r.tf["RecId"] == groupId, ownerId).FirstOrDefault();
            }
        }

        public static Group JoinGroup(ISessionContext sessionContext, string groupId, string userId)
        {
            using (var conn = new Connection(sessionContext))
            {
                // Joining twice adds no second row, because AddMember skips an existing member.
                AddMember(sessionContext, conn, groupId, userId);
                return ReadGroups(conn, r => r.tf["RecId"] == groupId, userId).FirstOrDefault();
            }
        }

        public static Group LeaveGroup(ISessionContext sessionContext, string groupId, string userId)
        {
            using (var conn = new Connection(sessionContext))
            {
                using (var delete = new Delete(MembersTable) { Connection = conn })
                {
                    // Deletes every membership row for this pair of group and user; leaving a
                    // group the user isn't in does nothing.
                    delete.AddWhere(r => r.tf["GroupId"] == groupId && r.tf["MemberId"] == userId);
                    delete.Execute();
                }

                return ReadGroups(conn, r => r.tf["RecId"] == groupId, userId).FirstOrDefault();
            }
        }

        public static List<Group> GetGroups(ISessionContext sessionContext, GroupFilter filter)
        {
            using (var conn = new Connection(sessionContext))
            {
                string memberId = filter.ByMemberId;
                // All groups are read first, and then the name and membership filters run in
                // memory.
                IEnumerable<Group> groups = ReadGroups(conn, null, memberId);
                if (!string.IsNullOrEmpty(filter.ByName))
                {
                    // Name matching is a case-insensitive substring test. Example: "ops" matches
                    // "DevOps Team".
                    groups = groups.Where(g => g.Name != null && g.Name.IndexOf(filter.ByName, StringComparison.OrdinalIgnoreCase) >= 0);
                }
                // OnlyMine has no effect without a member id, since IsMember would be false for
                // every group.
                if (filter.OnlyMine && !string.IsNullOrEmpty(memberId))
                {
                    groups = groups.Where(g => g.IsMember);
                }
                return groups.OrderBy(g => g.Name).ToList();
            }
        }

        public static List<ProfileForSocial> GetMemberships(ISessionContext sessionContext, string groupId)
        {
            using (var conn = new Connection(sessionContext))
            {
                List<string> memberIds = ReadMembers(conn, groupId);
                // An empty group skips the profile query.
                return memberIds.Count == 0
                    ? new List<ProfileForSocial>()
                    : FeedController.ReadProfiles(sessionContext, conn, "RecId", memberIds).OrderBy(p => p.DisplayName).ToList();
            }
        }

        public static List<Group> GetFullGroupListForUser(ISessionContext sessionContext, string userRecId)
        {
            using (var conn = new Connection(sessionContext))
            {
                // Every group is returned, with IsMember marking those that contain the user.
                return ReadGroups(conn, null, userRecId);
            }
        }

        private static void AddMember(ISessionContext sessionContext, IConnection conn, string groupId, string memberId)
        {
            // The existence check reads the group's whole member list, then compares ids ignoring
            // case.
            if (ReadMembers(conn, groupId).Contains(memberId, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }

            using (var insert = new Insert(MembersTable) { Connection = conn })
            {
                // Each membership row gets its own generated RecId.
                insert.SetValue("RecId", ODB.NewGuid(sessionContext.ApplicationID()));
                insert.SetValue("GroupId", groupId);
                insert.SetValue("MemberId", memberId);
                insert.SetValue("CreatedBy", sessionContext.LoginID());
                insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                insert.Execute();
            }
        }

        private static List<string> ReadMembers(IConnection conn, string groupId)
        {
            var q = new Query { Connection = conn };
            q.AddTable(MembersTable);
            q.AddFields("MemberId");
            q.AddWhere(r => r.tf["GroupId"] == groupId);
            var members = new List<string>();
            foreach (Record r in q)
            {
                // Ids are trimmed and blank ones dropped, so later comparisons work on trimmed
                // values.
                string id = ((string)r.tf["MemberId"])?.Trim();
                if (!string.IsNullOrEmpty(id))
                {
                    members.Add(id);
                }
            }
            return members;
        }

        private static List<Group> ReadGroups(IConnection conn, System.Linq.Expressions.Expression<Func<Record, bool>> where, string memberId)
        {
            var q = new Query { Connection = conn };
            q.AddTable(GroupsTable);
            q.AddFields("RecId", "Name", "Description", "OwnerId", "IsSystem");
            // A null filter reads every group.
            if (where != null)
            {
                q.AddWhere(where);
            }

            var groups = new List<Group>();
            foreach (Record r in q)
            {
                // RecId and OwnerId are trimmed but Name isn't, and a null IsSystem reads as
                // false.
                groups.Add(new Group
                {
                    RecId = ((string)r.tf["RecId"])?.Trim(),
                    Name = (string)r.tf["Name"],
                    Description = (string)r.tf["Description"],
                    OwnerId = ((string)r.tf["OwnerId"])?.Trim(),
                    IsSystem = !r.tf["IsSystem"].IsNull() && Convert.ToBoolean(r.tf["IsSystem"].GetValue())
                });
            }

            foreach (var group in groups)
            {
                // Members are loaded only after the group query finishes, with one member query
                // per group.
                group.MemberIds = ReadMembers(conn, group.RecId);
                group.IsMember = !string.IsNullOrEmpty(memberId) && group.MemberIds.Contains(memberId, StringComparer.OrdinalIgnoreCase);
            }
            return groups;
        }
    }
}
