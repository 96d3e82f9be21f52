/*
 * Supplies validation list data for the current web request. Construction runs the security check,
 * the session context is resolved from the request's Items on each access, and a row cap comes
 * from app settings. FilterItemsByCondition keeps the items for which a boolean expression holds.
 */
using DataLayer;
using SaaS.WebUI.Services;

using System.Collections.Generic;
using System.Configuration;
using System.Web;

using HEAT.WebUI;
using HEAT.WebUI.ValidationList;

using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI {
    public partial class ValidationListProvider: IValidationListProvider {
        private IAccountService accountService;

        public ValidationListProvider(IAccountService accountService) {
            this.accountService = accountService;

            // Needs HttpContext.Current, so instances must be created inside a request.
            SecurityController.DoAuth(HttpContext.Current, false, null);
        }

        protected ISessionContext SessionContext {
            get {
                return accountService.GetCurrentSessionContext(HttpContext.Current.Items);
            }
        }
        private int MaximumRows {
            get {
                int parsedMaximumRows;
                // A missing or non-numeric setting yields 100; a setting of "250" yields 250.
                parsedMaximumRows = int.TryParse(ConfigurationManager.AppSettings.Get("MaximumRowsForValidationList"), out parsedMaximumRows) ? parsedMaximumRows : 100;
                return parsedMaximumRows;
            }
        }

        private IEnumerable<ValidationListItem> FilterItemsByCondition(IExpressionMetaData condition, IEnumerable<ValidationListItem> fullList, string tableName) {
            List<ValidationListItem> result = new List<ValidationListItem>();
            foreach (ValidationListItem vl in fullList) {
                var fieldResolver = new PureValidationListFieldResolver(vl, tableName);
                object resultantBool = ExpressionEvalContext.GetValue(condition, fieldResolver, fieldResolver, SessionContext);
                // Only a true bool keeps the item; null or non-bool results drop it.
                if (resultantBool is bool && (bool)resultantBool) {
                    result.Add(vl);
                }
            }
            return result;
        }
    }
}
