/*
 * Lists the quick actions defined on the current user's table whose action type is SendEmail or
 * Email. They are sorted by name ignoring case, and each is a two-item array holding id then name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Services
{
    public static partial class SelfRegistrationController
    {
        public static List<string[]> GetAvailableQAEmails(ISessionContext context)
        {
            string userTableRef = new IdentityStore(context).CurrentUserTableRef;
            return Meta.Readonly.GetAll<QuickActionMetaData>(context)
                .Where(qa => string.Equals(qa.TableRef, userTableRef, StringComparison.OrdinalIgnoreCase)
                    && (qa.ActionType == QuickActionType.SendEmail.ToString() || qa.ActionType == QuickActionType.Email.ToString()))
                .OrderBy(qa => qa.Name, StringComparer.OrdinalIgnoreCase)
                .Select(qa => new[] { qa.Id, qa.Name })
                .ToList();
        }
    }
}
