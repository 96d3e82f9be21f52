/*
 * Rolls transaction amounts up a service graph, from supporting services to the services that
 * consume them. CalculateRollup first gathers every node reachable from the root through dependent
 * links. It keeps the nodes that have transactions to roll up and at least one consumer, and
 * starts a recursive walk from each of them. The walk follows consumer links, handing each
 * consumer the rollup transactions its dependent creates for that link, and marks transactions as
 * rolled up on the way back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.src.CostItem
{
    public class CostItemRollupProcessor
    {
        public static void CalculateRollup(ServiceNode root)
        {
            var nodeList = new List<ServiceNode>();
            FillCostItemNodeList(root, nodeList, new HashSet<string>());
            // ToList fixes the set of start nodes before any rollup runs, so the lazy filter is
            // not re-evaluated while the walk changes node state.
            foreach (var serviceNode in GetDependentDirtyCostItemNodes(nodeList).ToList())
            {
                // Each start node gets a new path stack and null transactions, so nothing is
                // applied to the start node itself; only its consumers receive rollups.
                ApplyNodeRollUp(serviceNode, new Stack<ServiceNode>(), null);
            }
        }

        /// <summary>
        /// Walks depth-first in pre-order: the node is added, then each dependent not yet seen by
        /// ID is visited. Marking IDs before descending stops cycles, and a node reached by a
        /// second path is listed once and not descended again.
        /// </summary>
        internal static void FillCostItemNodeList(ServiceNode rootCostItemNode, List<ServiceNode> list, HashSet<string> visitedNodes, int level = 0)
        {
            if (!list.Contains(rootCostItemNode))
            {
                list.Add(rootCostItemNode);
            }

            if (rootCostItemNode.GetDependents().Any())
            {
                ++level;
                foreach (var item in rootCostItemNode.GetDependents())
                {
                    if (!visitedNodes.Contains(item.Key.ID))
                    {
                        visitedNodes.Add(item.Key.ID);
                        FillCostItemNodeList(item.Key, list, visitedNodes, level);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the tree with one tab per depth, a * on nodes that have transactions to roll up
        /// and, optionally, insert/update counts.
        /// </summary>
        private static void PrintTree(ServiceNode rootCostItemNode, bool showStats = false, int level = 0)
        {
            string prefix = new string('\t', level);
            string isDirty = rootCostItemNode.HasTransactionsToRollup() ? "*" : "";
            string stats = showStats ? " " + rootCostItemNode.InsertCount.ToString() + "/" + rootCostItemNode.UpdateCount.ToString() : "";
            Console.WriteLine(prefix + rootCostItemNode.Name + isDirty + stats);
            ++level;
            foreach (var item in rootCostItemNode.GetDependents())
            {
                PrintTree(item.Key, showStats, level);
            }
        }

        /// <summary>
        /// Start rollup at the node which have transaction and have parent
        /// </summary>
        /// <param name="allnodes"></param>
        /// <returns></returns>
        private static IEnumerable<ServiceNode> GetDependentDirtyCostItemNodes(List<ServiceNode> allnodes)
        {
            return allnodes.Where(i => i.HasTransactionsToRollup()
                       && i.GetConsumers().Any()).Select(i => i).Distinct(); 
        }

        private static void ApplyNodeRollUp(ServiceNode node, Stack<ServiceNode> visitedNodes, List<TransactionEntry> rollupTransactions)
        {
            // The stack holds only the current path, so this stops cycles while a node reached
            // through two different consumer chains is still processed once per chain.
            if (visitedNodes.Contains(node))
            {
                return;
            }

            visitedNodes.Push(node); // To avoid circular reference

            if (rollupTransactions != null)
            {
                node.UpdateChildTransactionBucket(rollupTransactions);
            }

            foreach (var item in node.GetConsumers()) // Keep Applying rollup to consumer
            {
                ApplyNodeRollUp(item.Key, visitedNodes, node.CreateRollupTransactions(item.Value)); // Pass copy of holder
                // The consumer's flags are set only after its whole upward chain has been walked.
                item.Key.SetRolledupFlagOnTrans(true);
            }
            visitedNodes.Pop(); // Pop current node from to move sibling
            // Flags and the update count are set after all consumers are done, so a node that
            // returned early for a cycle is not counted again.
            node.SetRolledupFlagOnTrans(true);
            node.UpdateCount++;
        }
    } // end class CostItemRollupProcessor
}
