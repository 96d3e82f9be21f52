/*
 * Builds a sample tree definition in code: one literal root holding a self-relationship container
 * over OrganizationalUnit records, with LazyLoad set. The TreeNode alias selects the metadata node
 * type for the list.
 */
using HEAT.WebUI;

namespace SaaS.WebUI.MVC.DirectControllers
{
    using System.Collections.Generic;
    using MetaDataDefinition.Revisions.R1;
    using TreeNode = MetaDataDefinition.Revisions.R1.TreeNode;

    public partial class TreeSampleController
    {
        /// <summary>
        /// The organizational unit tree of sample 1, loaded level by level.
        /// </summary>
        private TreeMetaData GetTreeMeta2()
        {
            return new TreeMetaData
            {
                Roots = new List<TreeNode>
                {
                    new TreeLiteralContainer
                    {
                        // Both display names are expressions, parsed against the controller's
                        // session context when the definition is built.
                        DisplayName = ParseExpression("$('Lazy Tree From BO')", SessionContext),
                        Children = new List<TreeNode>
                        {
                            new TreeSelfRelationshipContainer
                            {
                                DisplayName = ParseExpression("$(Name)", SessionContext),
                                TableRef = "OrganizationalUnit#",
                                TreeRelationshipTag = "OrganizationalUnit",
                                LazyLoad = true
                            }
                        }
                    }
                }
            };
        }
    }
}
