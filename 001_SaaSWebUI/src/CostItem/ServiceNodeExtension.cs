/*
 * Groups root service nodes whose reachable subtrees share any service name, and flattens a node's
 * subtree into a list.
 */
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.src.CostItem
{
    public static class ServiceNodeExtension
    {
        /// <summary>
        /// Each node merges every existing group that shares a name with it into a new group. Keys
        /// come from a counter, so merged groups get fresh numbers. Example: A reaches X, B reaches
        /// Y, C reaches X and Y; A becomes Group1, B becomes Group2, then C forms Group3 holding C,
        /// A and B. Null input returns null.
        /// </summary>
        public static Dictionary<string, List<ServiceNode>> GroupNodes(this List<ServiceNode> nodes)
        {
            if (nodes != null)
            {
                int i = 1;
                var dic = new Dictionary<string, List<ServiceNode>>();
                foreach (var serviceNodeList in nodes)
                {
                    var matchingGroup = dic.Where(item =>
                        item.Value.Any(subitem => subitem.FlatList().Any(serviceItem
                              => serviceNodeList.FlatList().Any(servicelistItem => servicelistItem.Name == serviceItem.Name)))).ToList();
                    if (matchingGroup.Any())
                    {
                        var nodelist = new List<ServiceNode>();
                        nodelist.Add(serviceNodeList);
                        dic.Add("Group" + i++, nodelist);
                        foreach (var item in matchingGroup)
                        {
                            nodelist.AddRange(item.Value);
                            dic.Remove(item.Key);
                        }
                    }
                    else
                    {
                        var nodelist = new List<ServiceNode>();
                        nodelist.Add(serviceNodeList);
                        dic.Add("Group" + i++, nodelist);
                    }
                }
                return dic;
            }
            return null;
        }

        /// <summary>
        /// Returns the node first, then everything reachable through dependents, each once by ID.
        /// </summary>
        public static List<ServiceNode> FlatList(this ServiceNode node)
        {
            var list = new List<ServiceNode>();
            CostItemRollupProcessor.FillCostItemNodeList(node, list, new HashSet<string>());
            return list;
        }
    }
}
