/*
 * Returns the child nodes of one tree node for the client. It wraps the node id and field values
 * in a TreeNode, then asks the default TreeDataProvider for its children using the current session
 * context.
 */
#nullable enable

using System.Collections.Generic;
using DataLayer;
using HEAT.WebUI;
using HEAT.WebUI.ClientObjectQuery;
using SaaS.WebUI.ClientData.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Services;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ClientData
{
    public class ClientObjectTreeQuery: IClientObjectTreeQuery
    {
        private readonly ISimpleSessionService _sessionService;

        public ClientObjectTreeQuery(ISimpleSessionService sessionService)
        {
            _sessionService = sessionService;
        }

        protected ISessionContext SessionContext => _sessionService.SessionContext;
        
        public TreeResponse GetTreeData(string nodeId, Dictionary<string, object> fieldValues, ITreeContainer treeContainer)
        {
            // Null field values become an empty dictionary, so the provider always receives a
            // non-null FieldValues.
            var node = new TreeNode { Id =  nodeId, FieldValues = fieldValues ?? new Dictionary<string, object>() };

            return TreeDataProvider.Default.GetChildNodes(
                node,
                treeContainer,
                SessionContext);
        }
    }
}
