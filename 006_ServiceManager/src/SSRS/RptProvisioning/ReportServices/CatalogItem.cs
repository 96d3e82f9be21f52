/*
 * One entry of the report-server catalog, as ListChildren and FindItems return it; ProvisionReport
 * filters these entries by Type and Name. Size, Hidden and both dates each have a Specified flag
 * that marks whether the value was supplied, since these value types cannot be null.
 */
using System;

namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class CatalogItem
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public string VirtualPath { get; set; }

        public ItemTypeEnum Type { get; set; }

        public int Size { get; set; }

        public bool SizeSpecified { get; set; }

        public string Description { get; set; }

        public bool Hidden { get; set; }

        public bool HiddenSpecified { get; set; }

        public DateTime CreationDate { get; set; }

        public bool CreationDateSpecified { get; set; }

        public DateTime ModifiedDate { get; set; }

        public bool ModifiedDateSpecified { get; set; }

        public string CreatedBy { get; set; }

        public string ModifiedBy { get; set; }

        public string MimeType { get; set; }
    }
}
