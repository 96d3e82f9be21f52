using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI {
    public partial class ValidationListProvider {
        /// <summary>
        /// The definitions of the requested validation lists, keyed by id; unknown ids are left out.
        /// </summary>
        public object GetValidationListsInfo(List<string> ids) {
            var result = new Dictionary<string, IValidationListDefinition>();
            foreach (var id in (ids ?? new List<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct()) {
                var definition = global::DataLayer.Meta.Readonly.Get<IValidationListDefinition>(id, SessionContext);
                if (definition != null) {
                    result[id] = definition;
                }
            }
            return result;
        }

        /// <summary>
        /// The values of the validation list matching the search pattern, at most MaximumRows, filtered by the list's condition for the object's data.
        /// </summary>
        public object GetValidationListData(string validatorRef, string validatedField, string searchPattern, DataModel dataModel, string objectId) {
            throw new NotImplementedException();
        }
    }
}
