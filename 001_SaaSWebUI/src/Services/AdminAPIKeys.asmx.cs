/*
 * Serves admin-only, script-callable web methods that list, read, create, change and delete API
 * keys and their groups. Every web method first calls SessionAssert(500) and then
 * AdminRightsAssert, and then hands the caller's SessionContext to APIKeysManagement or
 * Authorization, which do the actual work. The methods that change data (activate, delete, insert,
 * update and group save) also call MetaDataChangeAssert, but only while
 * ReadOnlySettings.disableSecuritySettingsInROMode is set. Each method has EnableSession = false,
 * and the class keeps no fields, so nothing carries over from one call to the next.
 */
using System.Linq;
using System.Web;
using System.Collections.Generic;
using System.Web.Script.Services;
using DataLayer;
using MetaDataDefinition;
using System.Web.Services;
using HEAT.Authentication;
using HEAT.Form;
using DataLayer.Security.APIKeys;
using DataLayer.Security;
using ServiceManager.Logging;
using DataLayer.User;
using DataLayer.Event;
using HEAT.Common;
using SaaS.WebUI.Exceptions;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// Summary description for AdminAPIKeys
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class AdminAPIKeys : AppWebService
    {
        public AdminAPIKeys() { }

        /// <summary>
        /// Passes the ASP.NET Core HttpContext to the base service, which supplies SessionContext
        /// to the methods below.
        /// </summary>
        public AdminAPIKeys(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        #region NEW

        [WebMethod(Description = "Return list of all api keys", EnableSession = false)]
        public List<string[]> GetAPIKeysByGroup()
        {
            // The session check runs before the rights check, so a call with no session fails
            // there and never reaches the admin test.
            SessionAssert(500);
            AdminRightsAssert();
            return APIKeysManagement.GetAPIKeysByGroup(this.SessionContext);
        }

        [WebMethod(Description = "Return list of groups of api keys", EnableSession = false)]
        public List<string[]> GetAPIKeyGroups()
        {
            SessionAssert(500);
            AdminRightsAssert();
            return APIKeysManagement.GetAPIKeyGroups(this.SessionContext);
        }

        [WebMethod(Description = "Return template to be edited as new APIKey", EnableSession = false)]
        public APIKeyData GetNewAPIKeyBillet(string GroupName)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // Builds the template in memory only; nothing is stored until it is sent back through
            // InsertAPIKey. The template starts activated and takes GroupName exactly as given,
            // even when it is null.
            return new APIKeyData { Activated = true, GroupName = GroupName };
        }

        [WebMethod(Description = "Return APIKey data by its ID", EnableSession = false)]
        public APIKeyData GetAPIKey(string RecId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            string dummy1;
            string dummy2;
            // The two out values from GetAPIKey are discarded, and only the returned APIKeyData
            // goes back to the caller.
            return APIKeysManagement.GetAPIKey(RecId, this.SessionContext, false, out dummy1, out dummy2);
        }

        [WebMethod(Description = "Activates or Deactivates APIKey data by its ID", EnableSession = false)]
        public void ActivateAPIKey(string RecId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // When the flag is off, the change goes ahead without the metadata-change check; when
            // it is on, that check runs before any key is touched.
            if (ReadOnlySettings.disableSecuritySettingsInROMode)
            {
                MetaDataChangeAssert();
            }
            APIKeysManagement.ActivateAPIKey(RecId, this.SessionContext);
        }


        [WebMethod(Description = "Deletes APIKey data by its ID", EnableSession = false)]
        public void DeleteAPIKey(string RecId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            if (ReadOnlySettings.disableSecuritySettingsInROMode)
            {
                MetaDataChangeAssert();
            }

            // The usage check comes before the delete, so a key that is in use raises a
            // UserInterfaceException with the S._E message and nothing is deleted.
            if (APIKeysManagement.IsAPIKeyUsed(RecId, this.SessionContext))
                throw new UserInterfaceException(S._E("API key is in use and cannot be deleted."));

            APIKeysManagement.DeleteAPIKey(RecId, this.SessionContext);
        }

        [WebMethod(Description = "get id and name of validation lists that can applied to given field type", EnableSession = false)]
        public List<string[]> GetUsersRoles(string UserRecId)
        {
            SessionAssert(500);
            AdminRightsAssert();
            // Turns each role into a two-element array of Name and DisplayName, in that order. If
            // no roles come back, the result is an empty list.
            return Authorization.GetUserRoleRecIdNames(this.SessionContext, UserRecId).Select(r => new string[] { r.Name, r.DisplayName }).ToList();
        }


        [WebMethod(Description = "Inserts new APIKey", EnableSession = false)]
        public void InsertAPIKey(APIKeyData key)
        {
            SessionAssert(500);
            AdminRightsAssert();
            if (ReadOnlySettings.disableSecuritySettingsInROMode)
            {
                MetaDataChangeAssert();
            }
            APIKeysManagement.InsertAPIKey(key, this.SessionContext);
        }


        [WebMethod(Description = "Updates existing APIKey", EnableSession = false)]
        public void UpdateAPIKey(APIKeyData key)
        {
            SessionAssert(500);
            AdminRightsAssert();
            if (ReadOnlySettings.disableSecuritySettingsInROMode)
            {
                MetaDataChangeAssert();
            }
            APIKeysManagement.UpdateAPIKey(key, this.SessionContext);
        }

        [WebMethod(Description = "Updates existing APIKey", EnableSession = false)]
        public void SaveAPIKeyGroup(string oldName, string newName, string description)
        {
            SessionAssert(500);
            AdminRightsAssert();
            if (ReadOnlySettings.disableSecuritySettingsInROMode)
            {
                MetaDataChangeAssert();
            }
            // Passes both the old and the new group name, together with the description, in a
            // single call.
            APIKeysManagement.SaveAPIKeyGroup(oldName, newName, description, this.SessionContext);
        }
        #endregion
    }
}
