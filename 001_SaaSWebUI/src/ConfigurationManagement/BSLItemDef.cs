/*
 * One row of the baseline definition table: its record id, display name, table name and reference,
 * and its field and relationship lists; the constructor starts all three lists empty, so none is
 * null unless a setter assigns null.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.ConfigurationManagement
{
    public class BSLItemDef
    {
        public BSLItemDef()
        {
            BSLFieldsDef = new List<BSLFieldDef>();
            BSLRelationsDef = new List<BSLRelationshipDef>();
            SuggestedFields = new List<string>();
        }

        public string RecId { get; set; }

        public string DisplayName { get; set; }

        public string TableName { get; set; }

        public string TableRef { get; set; }

        public List<BSLFieldDef> BSLFieldsDef { get; set; }

        public List<BSLRelationshipDef> BSLRelationsDef { get; set; }

        public List<string> SuggestedFields { get; set; }
    }
}
