using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ClientData
{
    public static class TreeQueryUtils
    {
        /// <summary>
        /// A root container without text whose children are the roots of the tree.
        /// </summary>
        public static ITreeContainer AsContainer(ITreeMetaData treeMeta)
        {
            return new TreeLiteralContainer
            {
                Children = treeMeta?.Roots?.ToList() ?? new List<TreeNode>(),
                FetchFields = new List<TreeFetchFieldMapping>()
            };
        }
    }
}
