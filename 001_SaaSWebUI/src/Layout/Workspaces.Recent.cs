/*
 * Keeps a user's most recently used workspace ids per role as a JSON list in a user option keyed
 * by recentWorkspaceKey plus the role name. Reading returns an empty list for a missing option and
 * drops blank ids. UpdateWorkspaceList moves the given id to the front, trims the list to
 * maxRecent, then saves and returns it, all on one connection.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using Newtonsoft.Json;

namespace SaaS.WebUI.Layout
{
    public partial class Workspaces
    {
        public static List<string> RecentWorkspaceList(string roleName, string userName, ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                return ReadRecentWorkspaces(roleName, userName, connection);
            }
        }

        public static List<string> UpdateWorkspaceList(string roleName, string userName, string workspaceId, ISessionContext context)
        {
            using (IConnection connection = new Connection(context))
            {
                List<string> recent = ReadRecentWorkspaces(roleName, userName, connection);
                // A null or empty id saves nothing and just returns the current list.
                if (!string.IsNullOrEmpty(workspaceId))
                {
                    // With a maxRecent of 3, opening a on [b, a, c] gives [a, b, c]; opening d
                    // then gives [d, a, b].
                    recent.Remove(workspaceId);
                    recent.Insert(0, workspaceId);
                    if (recent.Count > maxRecent)
                    {
                        recent.RemoveRange(maxRecent, recent.Count - maxRecent);
                    }
                    UserOptionController.SaveDefaultOption(recentWorkspaceKey + roleName, JsonConvert.SerializeObject(recent), userName, connection);
                }
                return recent;
            }
        }

        private static List<string> ReadRecentWorkspaces(string roleName, string userName, IConnection connection)
        {
            string value = UserOptionController.GetOption(connection, recentWorkspaceKey + roleName, userName);
            if (string.IsNullOrEmpty(value))
            {
                return new List<string>();
            }
            return (JsonConvert.DeserializeObject<List<string>>(value) ?? new List<string>()).Where(id => !string.IsNullOrEmpty(id)).ToList();
        }
    }
}
