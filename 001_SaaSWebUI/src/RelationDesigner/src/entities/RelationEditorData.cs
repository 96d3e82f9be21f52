/*
 * Payload for the relation editor. The constructor creates an empty Relation so callers can set
 * its table refs at once, and the two timestamps feed SaveRelation's conflict check.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.RelationDesigner.src.entities
{
    public class RelationEditorData
    {
        public RelationEditorEntity Relation { get; set; }

        public List<Array> BusinessObjects { get; set; }

        public List<Array> PrimaryFields { get; set; }

        public List<Array> ForeignFields { get; set; }

        public List<string[]> SubTypes { get; set; }

        public DateTime primaryLastModified;

        public DateTime foreignLastModified;

        public RelationEditorData()
        {
            this.Relation = new RelationEditorEntity();
        }
    }
}
