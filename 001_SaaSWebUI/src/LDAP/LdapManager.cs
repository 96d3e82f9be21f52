/*
 * Base for server-specific LDAP handling: subclasses build sync and paged request controls and
 * pick the matching response controls out of a reply, while this class sends searches and filters
 * their controls against what the server advertises. The supported-control list is read from the
 * server's root entry on first use and then cached in the instance. Later calls reuse that list
 * even when they pass a different connection. CreateLdapManager chooses the subclass from the
 * credentials.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Web;
using SaaS.Shared.DirectoryServices;
using ServiceManager.DirectoryService.LdapConnectionService;

namespace SaaS.WebUI.LDAP
{
    public abstract class LdapManager
    {
        public abstract SyncRequestControl CreateSyncRequestControl(byte[] syncCookie);

        public abstract SyncRequestControl CreatePagedRequestControl(byte[] syncCookie, int pageSize);

        public abstract SyncResponseControl GetSyncResponseControl(IEnumerable<DirectoryControl> controls);

        public abstract SyncResponseControl GetPagedResultResponseControl(IEnumerable<DirectoryControl> controls);

        private IEnumerable<string> SupportedControls { get; set; }

        public bool IsControlSupported(LdapConnection connection, DirectoryControl control)
        {
            this.EnsureSupportedControls(connection);
            // Only the control's type string is compared against the cached list.
            return this.SupportedControls.Contains(control.Type);
        }

        public SearchResponse SendRequest(LdapConnection connection, string rootNode, string ldapFilter, SearchScope searchScope, IEnumerable<DirectoryControl> requestControls = null, params string[] attributeList)
        {
            this.EnsureSupportedControls(connection);

            var request = new SearchRequest(rootNode,
                ldapFilter,
                searchScope,
                attributeList);

            // Null controls and controls whose type the server does not list are dropped without
            // notice, and the search still runs without them.
            if (requestControls != null)
            {
                foreach (var c in requestControls)
                {
                    if (c != null && this.SupportedControls.Contains(c.Type))
                    {
                        request.Controls.Add(c);
                    }
                }
            }

            var response = (SearchResponse)connection.SendRequest(request);

            return response;
        }

        private void EnsureSupportedControls(LdapConnection connection)
        {
            if (this.SupportedControls == null)
            {
                this.SupportedControls = GetSupportedControls(connection);
            }
        }

        public static IEnumerable<string> GetSupportedControls(LdapConnection connection)
        {
            // An empty base with base scope reads the directory's root entry, where the server
            // lists its controls in the supportedControl attribute.
            SearchRequest searchRequest = new SearchRequest(
                "",
                "(objectclass=*)",
                System.DirectoryServices.Protocols.SearchScope.Base,
                new string[] { "supportedControl" });

            SearchResponse searchResponse = (SearchResponse)connection.SendRequest(searchRequest);

            if (searchResponse != null && 
                searchResponse.Entries.Count > 0 && 
                searchResponse.Entries[0].Attributes.Contains("supportedControl"))
            {
                return searchResponse.Entries[0].Attributes["supportedControl"].GetValues(typeof(string)).Cast<string>();
            }

            // A missing response, no entries or no supportedControl attribute all give an empty
            // list, so every control is then treated as unsupported.
            return new List<string>();
        }

        public static IEnumerable<string> GetSupportedControls(LdapCredentials ldapCredentials)
        {
            // The connection is opened only for this query and is disposed when it returns.
            using (LdapConnection ldapConn = ldapCredentials.CreateConnection())
            {
                return GetSupportedControls(ldapConn);
            }
        }
        
        public static LdapManager CreateLdapManager(LdapCredentials ldapCredentials)
        {
            // Credentials marked for OpenLDAP get the OpenLDAP manager; all others get the Active
            // Directory one.
            SupportedServerTypes serverType = ldapCredentials.OpenLdapAuth ? SupportedServerTypes.OpenLDAP : SupportedServerTypes.ActiveDirectory;

            switch (serverType)
            {
                case SupportedServerTypes.ActiveDirectory:
                    return new ADLdapManager();
                case SupportedServerTypes.OpenLDAP:
                    return new OldapLdapManager();
                default:
                    throw new NotSupportedException(string.Format("Server type {0} is not supported", serverType));
            }
        }
    }
}
