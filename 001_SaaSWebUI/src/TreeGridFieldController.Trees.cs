using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI
{
    public partial class TreeGridFieldController
    {
        /// <summary>
        /// The branches of the tree already linked to the object, keyed by branch id.
        /// </summary>
        private static Dictionary<string, TreeNode> GetCurrentTree(string objectRef, string objectId, MetaDataDefinition.Revisions.R1.TreeGridConfig config, ISessionContext context)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The branches the user can select from, keyed by branch id.
        /// </summary>
        private static Dictionary<string, TreeNode> GetSelectionTree(MetaDataDefinition.Revisions.R1.TreeGridConfig config, ISessionContext context)
        {
            throw new NotImplementedException();
        }
    }
}
