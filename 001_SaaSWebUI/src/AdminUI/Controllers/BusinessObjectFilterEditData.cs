using System.Collections.Generic;
using HEAT.Form;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
    /// <summary>
    /// Field information for Edit Business Object Filter Modal
    /// </summary>
    public class BusinessObjectFilterEditField
    {
        public string FieldName { get; set; }
        public string DisplayName { get; set; }
        // Data type mapping for input type
        public string FieldType { get; set; }
        // Switch between input and search operator tooltip
        public bool IsFullTextSearch { get; set; }
    }

    /// <summary>
    /// Validation information for Edit Business Object Filter Modal
    /// </summary>
    public class BusinessObjectValidation
    {
        public string FieldName { get; set; }
        public string DisplayName { get; set; }
    }
    /// <summary>
    /// General data container for Edit Business Object Filter Modal
    /// </summary>
    public class BusinessObjectFilterEditData
    {
        // Information on the editable fields of the filter
        public List<BusinessObjectFilterEditField> Fields { get; set; }
        // Information associate the filter with its metadata object name and display name
        public List<BusinessObjectValidation> Validations { get; set; }
        // Search object data
        public FormServiceController.SearchObjectData SearchObjectData { get; set; }
            
    }
}
