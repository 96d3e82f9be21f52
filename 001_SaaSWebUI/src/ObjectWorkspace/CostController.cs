/*
 * Rolls up costs over a hierarchy of related records held as string-array rows. GetRollUpItems
 * walks child records depth-first, totals each child's cost items after FixCost zeroes those not
 * due now, and emits each child's row just before its descendants' rows. CalculateRollUpCosts
 * turns the rows into CostNode objects, and BuildTree links them using that order. GetRollUpCost
 * then scales each node's cost by the rollup percentages on its path and writes each share back
 * into column 5. A Stack<string> of visited ids stops both recursions from following cycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceManager.Localization.Infrastructure;
using MetaDataDefinition.Revisions.R1;
using DataLayer;
using MetaDataDefinition;
using SaaS.WebUI.Exceptions;

namespace SaaS.WebUI.ObjectWorkspace
{
    public partial class CostController
    {
        /// <summary>
        /// Tree node for one roll-up row: column 0 is the id, 1 the parent id, 3 its own cost, 5
        /// the roll-up cost and 6 the rollup percentage. index is the row position used to write
        /// results back.
        /// </summary>
        public class CostNode
        {
            public int index;
            public decimal rollUpCost;
            public decimal individualCost;
            /// <summary>
            /// Percentage on a 0 to 100 scale; GetRollUpCost divides it by 100.
            /// </summary>
            public decimal rollUpDist;
            public string recId;
            public string parentRecId;
            public CostNode parentNode;
            public List<CostNode> childNodes;
            public CostNode(string[] item, int index)
            {
                recId = item[0];
                parentRecId = item[1];
                individualCost = decimal.Parse(item[3]);
                rollUpDist = decimal.Parse(item[6]);
                rollUpCost = decimal.Parse(item[5]);
                childNodes = new List<CostNode>();
                this.index = index;
            }
            public CostNode(string[] item, CostNode parentNode)
            {
                recId = item[0];
                parentRecId = item[1];
                individualCost = decimal.Parse(item[3]);
                rollUpCost = decimal.Parse(item[5]);
                this.parentNode = parentNode;
                childNodes = new List<CostNode>();
            }
            public CostNode()
            {

            }

            public void AddChild(CostNode node)
            {
                childNodes.Add(node);

            }
        }


                
        public static string CostTableRef = "Bradalin_data_cost_items#";


        public static string RollupTableRef = "Bradalin_data_cost_rollup#";


        public static string CostLineTableRef = "Bradalin_data_expense_line#";


        public class CostLine
        {
            public string name;
            public decimal cost;
            public decimal rolledUpExpense;
            public string sourceRecId;
            public string sourceCategory;
            public string type;
            public string costItemRecId;

            public CostLine()
            {
            }
        }

        public CostController()
        {
        }

        /// <summary>
        /// Fix cost based on recurrence rules
        /// </summary>
        private static decimal FixCost(decimal cost, string recurrence, string start, string end)
        {
            // Returns the cost when it is due now and zero otherwise. An unparsable start or end
            // date returns the cost unchanged through the FormatException handler.
            try
            {
                DateTime s = DateTime.Parse(start);
                DateTime e = DateTime.Parse(end);
                // Despite the names, afterEnd means the end date is today or later and beforeStart
                // means the start date is today or earlier, so together they test that today lies
                // in the inclusive range.
                bool afterEnd = e.Date.CompareTo(DateTime.Now.Date) >= 0;
                bool beforeStart = s.Date.CompareTo(DateTime.Now.Date) <= 0;
                // One-time items count only in the start date's calendar month and year; the end
                // date is ignored.
                if (recurrence == "onetime" || recurrence == "" || recurrence == null)
                {
                    if (DateTime.Now.Month == s.Month && DateTime.Now.Year == s.Year)
                        return cost;
                    return decimal.Zero;
                }
                else if (recurrence == "year")
                {
                    // Yearly items count only in the start date's month and only while today is in
                    // range, e.g. an item starting in March is charged each March until its end.
                    if (DateTime.Now.Month == s.Month && beforeStart && afterEnd)
                        return cost;
                    return decimal.Zero;
                }
                else
                {
                    if (beforeStart && afterEnd)
                        return cost;
                    return decimal.Zero;
                }
            }
            catch (FormatException)
            {
                return cost;
            }
        }

        /// <summary>
        /// Rows are [child id, parent id, description, cost, percentage cost, "0", percentage,
        /// "false"]. stackTrace is never popped, so a record met again through another parent gets
        /// a row, but its descendants are not listed twice.
        /// </summary>
        public static List<string[]> GetRollUpItems(string mainObjectId, string mainObjectRef, string parentRelation, string childRelation, Stack<string> stackTrace, ISessionContext context)
        {
            stackTrace.Push(mainObjectId);
            List<string[]> items = new List<string[]>();
            List<string[]> children = GetRollUpChildren(mainObjectId, mainObjectRef, childRelation, parentRelation, null, context);
            foreach (string[] c in children)
            {   
                string cId = c[0];
                string desc = c[1];
                string percentage = c[2];
                List<string[]> costItems = GetCostItems(cId, context);
                decimal cost = 0;
                foreach (string[] item in costItems)
                {
                    decimal sug = 0;
                    // Amounts starting with "$" are expressions evaluated for the child. Empty
                    // results, blank amounts and unparsable amounts all count as 0.
                    if (item[2].StartsWith("$"))
                    {
                        string expression = EvalExpression(item[2], cId, mainObjectRef, context);
                        if (expression != "")
                            sug = decimal.Parse(expression);
                    }
                    else
                    {
                        if (item[2] == "")
                        {
                            sug = 0;
                        }
                        else
                        {
                            try
                            {
                                sug = decimal.Parse(item[2]);
                            }
                            catch (Exception)
                            {
                                sug = 0;
                            }

                        }

                    }
                    String frequency = item[3];
                    String start = item[4];
                    String end = item[5];
                    sug = FixCost(sug, frequency, start, end);
                    cost += sug;
                }
                decimal percentageCost;
                try
                {
                    // Example: cost 200 with percentage "25" gives 50; a non-numeric percentage
                    // keeps the full 200.
                    percentageCost = cost * decimal.Parse(percentage) / 100;
                }
                catch (Exception)
                {
                    percentageCost = cost;
                }
                items.Add(new string[] { cId, mainObjectId, desc, cost.ToString(), percentageCost.ToString(), "0", percentage, "false" });
                if (!stackTrace.Contains(cId))
                {
                    stackTrace.Push(cId);
                    List<string[]> grandChildren = GetRollUpItems(cId, mainObjectRef, parentRelation, childRelation, stackTrace, context);
                    items.AddRange(grandChildren);
                }
            }
            return items;
        }

        /// <summary>
        /// Pops a subtree root, then claims each following node whose parentRecId equals its recId,
        /// recursing so that child takes its own descendants first. Example: A, B(parent A),
        /// C(parent B), D(parent A) gives A with children B and D, and C under B. A node matching
        /// no ancestor stays on the stack, outside the tree.
        /// </summary>
        public static CostNode BuildTree(Stack<CostNode> items, CostNode parentNode)
        {
            CostNode node = items.Pop();
            node.parentNode = parentNode;

            if (items.Count != 0)
            {
                CostNode peekNode = items.Peek();
                while (node.recId == peekNode.parentRecId)
                {
                    CostNode childNode = BuildTree(items, node);
                    node.AddChild(childNode);
                    if (items.Count == 0)
                        break;
                    peekNode = items.Peek();
                }
            }
            return node;
        }

        /// <summary>
        /// Each node's share is individualCost × rollUpDist/100 × runningParentAllocation, stored
        /// in column 5 of its row; the return value adds all descendants' shares. Example: root 200
        /// at 100% gives 200; its child 80 at 50% (factor 1) gives 40; that child's child 100 at
        /// 50% (factor 0.5) gives 25; total 265.
        /// </summary>
        public static decimal GetRollUpCost(List<string[]> items, CostNode node, decimal runningParentAllocation, Stack<string> stackTrace)
        {

            decimal rollUpCost = 0;
            stackTrace.Push(node.recId);

            foreach (CostNode childNode in node.childNodes)
            {
                if (!stackTrace.Contains(childNode.recId))
                {
                    stackTrace.Push(node.recId);
                    rollUpCost += GetRollUpCost(items, childNode, runningParentAllocation * node.rollUpDist / 100, stackTrace);
                }

            }
            decimal parentAlloc = node.individualCost * (node.rollUpDist / 100) * runningParentAllocation;
            rollUpCost += parentAlloc;
            items[node.index][5] = (parentAlloc).ToString();

            return rollUpCost;
        }

        /// <summary>
        /// Calculate rollup costs
        /// </summary>
        public static List<string[]> CalculateRollUpCosts(List<string[]> items)
        {
            decimal rollUpCost = 0;
            Stack<CostNode> costs = new Stack<CostNode>();

            // Pushing in reverse leaves items[0] on top, so the first row becomes the root.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                CostNode node = new CostNode(items[i], i);
                costs.Push(node);
            }

            CostNode root = BuildTree(costs, new CostNode());
            rollUpCost = GetRollUpCost(items, root, decimal.One, new Stack<string>());
            // The root's column 5 is overwritten with the whole tree's total, prefixed by "*".
            items[root.index][5] = "*" + rollUpCost.ToString();
            return items;
        }
    }
}
