/*
 * Extends SearchDefinition with a validation outcome and message, a hidden expression and the
 * caller's search rights. SearchRights starts as a new object with every flag false.
 */
using System;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.ObjectMatching.Models
{
    [Serializable]
    public class SearchDefinitionValid : SearchDefinition
    {
        public bool IsValid { get; set; }

        public string ValidationMessage { get; set; }

        public ExpressionMetaData HiddenExpression { get; set; }

        public SearchRights SearchRights { get; set; } = new SearchRights();

        public SearchDefinitionValid()
        {
        }

        /// <summary>
        /// Copies every SearchDefinition property from source. The lists are shared rather than
        /// copied, unlike Clone, so a change to a list shows in both objects. A null source leaves
        /// the inherited properties at their defaults but still sets IsValid.
        /// </summary>
        public SearchDefinitionValid(SearchDefinition source, bool isValid)
        {
            if (source != null)
            {
                Id = source.Id;
                Name = source.Name;
                pureName = source.pureName;
                ObjectId = source.ObjectId;
                Description = source.Description;
                CategoryName = source.CategoryName;
                Owner = source.Owner;
                CreatedBy = source.CreatedBy;
                LastModified = source.LastModified;
                Query = source.Query;
                SortInfo = source.SortInfo;
                Conditions = source.Conditions;
                Permissions = source.Permissions;
                RoleScope = source.RoleScope;
                RolesDefault = source.RolesDefault;
                isDefaultMy = source.isDefaultMy;
                isFavorite = source.isFavorite;
            }
            IsValid = isValid;
        }
    }
}
