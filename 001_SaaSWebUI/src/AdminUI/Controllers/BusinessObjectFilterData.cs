using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Generic;

namespace SaaS.WebUI.AdminUI.Controllers
{
    /// <summary>
    /// This class is responsible for storing data about Metadata element filters used on list pages like Business Object List page.
    /// </summary>
    public class BusinessObjectFilterData
    {
        /// <summary>
        /// Can be of type <see cref="MetaDataDefinition.Revisions.R1.ReadOnly.IBusinessObjectFilterMetaData"/> 
        /// or STAF Metadata element filter. <see cref="MetaDataDefinition.Revisions.R1.ReadOnly.IBusinessObjectFilterMetaData"/>
        /// is used for business objects.
        /// </summary>
        public IBusinessObjectFilterMetaData BusinessObjectFilter { get; set; }
        /// <summary>
        /// Used for setting the filter type of Metadata element, values include Template, COBO and Search.
        /// </summary>
        public string FilterType { get; set; }
        /// <summary>
        /// Filter description
        /// </summary>
        public string Description { get; set; }
    }
}
