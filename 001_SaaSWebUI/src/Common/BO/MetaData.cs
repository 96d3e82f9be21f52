/*
 * Brief descriptions of business objects: each names its table and base, and lists relationships
 * that give a link table plus the target object's name, table and base.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.Common.BO
{
    public class BusinessObjectBriefDef
    {
        public string Name { get; set; }
        public string TableName { get; set; }
        public string BaseName { get; set; }
        public List<RelationshipBriefDef> Relationships { get; set; }
    }

    public class RelationshipBriefDef
    {
        public string Name { get; set; }
        public string LinkTableName { get; set; }
        public string TargetBOName { get; set; }
        public string TargetBOTableName { get; set; }
        public string TargetBOBaseName { get; set; }
    }
}
