/*
 * Loads the child nodes of a tree node, given its id and field values, for one tree definition.
 */
using System.Collections.Generic;
using HEAT.WebUI.ClientObjectQuery;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.WebUI
{
    public interface IClientObjectTreeQuery
    {
        TreeResponse GetTreeData(string nodeId, Dictionary<string, object> fieldValues, ITreeContainer treeContainer);
    }
}
