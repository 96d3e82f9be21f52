/*
 * Pairs an expression with the client node property its value fills.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ClientData.Tree
{
    public class FieldMapping
    {
        public IExpressionMetaData Expression { get; set; }

        public TreeNodeFieldProperty FieldProperty { get; set; }
    }
}
