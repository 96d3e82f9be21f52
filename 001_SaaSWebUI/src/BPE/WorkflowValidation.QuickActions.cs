/*
 * Checks that a quick action id names an existing quick action whose action type matches the
 * expected one and whose table maps to the same object type as the given business object type.
 * Problems come back as a list of ValidationResult errors instead of being thrown, so an empty
 * list means every check passed.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.BPE
{
    public partial class WorkflowValidation
    {
        /// <summary>
        /// Passing this marker as expectedActionType skips the action type check and leaves only
        /// the existence and object type checks.
        /// </summary>
        private const string AnyQuickActionType = "_QA_";

        public static List<ValidationResult> ValidateQuickAction(string quickActionId, string BOType, string expectedActionType, IConnection conn)
        {
            var errors = new List<ValidationResult>();
            // An empty id returns at once with a single error, and no query is run.
            if (string.IsNullOrEmpty(quickActionId))
            {
                errors.Add(new ValidationResult { errorCode = 0, errorType = "Error", property = "QuickAction", param = "QAID", Message = "Quick action is not selected." });
                return errors;
            }

            var query = new Query { Connection = conn };
            query.AddTable("Frs_def_quick_actions");
            query.AddFields("Id", "ActionType", "TableRef");
            query.AddWhere(r => r.tf["Id"] == quickActionId);

            // Stays false only when the query yields no rows, and that is the only case that adds
            // the not-found error.
            var found = false;
            foreach (var record in query)
            {
                found = true;
                var actionType = record.tf["ActionType"].FetchString();
                if (expectedActionType != AnyQuickActionType && !string.Equals(actionType, expectedActionType, System.StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(new ValidationResult { errorCode = 0, errorType = "Error", property = "QuickAction", param = "QAID", Message = "Quick action has an unexpected type '" + actionType + "'." });
                }

                // The stored TableRef and BOType are compared only after both pass through the
                // same QuickActionObjectType mapping, not as raw strings.
                var objectType = Services.WorkflowController.QuickActionObjectType(record.tf["TableRef"].FetchString());
                if (!objectType.Equals(Services.WorkflowController.QuickActionObjectType(BOType)))
                {
                    errors.Add(new ValidationResult { errorCode = 0, errorType = "Error", property = "QuickAction", param = "QAID", Message = string.Format("{0} - [{1}]", S._S("Invalid Object Type in QuickAction"), objectType) });
                }
            }

            if (!found)
            {
                errors.Add(new ValidationResult { errorCode = 0, errorType = "Error", property = "QuickAction", param = "QAID", Message = "Quick action not found." });
            }

            return errors;
        }
    }
}
