/*
 * Payload for the designer page: the field tree and relationship grid rows of one table.
 */
using System.Collections.Generic;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.RelationDesigner.src.entities
{
    public class RelationDesignerData
    {
        public FieldsTreeData FieldsTree { get; set; }

        public List<RelationGridEntity> Relations { get; set; }
    }
}
