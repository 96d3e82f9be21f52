/*
 * Contract that produces a parent node's child client nodes within a session; BaseTreeQuery and
 * TreeConstantQuery implement it.
 */
using System.Collections.Generic;
using DataLayer;
using ClientTreeNode = HEAT.WebUI.ClientObjectQuery.TreeNode;

namespace SaaS.WebUI.ClientData.Tree
{
    public interface ITreeQuery
    {
        IEnumerable<ClientTreeNode> GetChildNodes(ClientTreeNode parent, ISessionContext sessionContext);
    }
}
