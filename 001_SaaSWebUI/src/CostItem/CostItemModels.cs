/*
 * Holds the cost item field names, the service dependency graph used for cost rollup, and a Tarjan
 * strongly connected component finder over that graph. ServiceNode objects are linked with
 * AddDependent, which stores the allocation percent on both ends. They are then handed as IVertex
 * values to DetectCycle, which writes Index and LowLink onto them and returns components that
 * split into single nodes and cycles. Each node keeps its own transactions together with entries
 * received from children. CreateRollupTransactions turns entries not yet rolled up into monthly
 * totals scaled by an allocation percent, UpdateChildTransactionBucket merges such totals into a
 * parent's rollup entries, and SetRolledupFlagOnTrans marks entries done and flags the node dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ServiceManager.DataLayer.Contract;
using ServiceManager.DataLayer.FieldResolvers;
using SaaS.Shared;
using ServiceManager.DataLayer.SessionContext;
using ServiceManager.DataLayer.Expression;

namespace SaaS.WebUI.src.CostItem
{
    #region Constants
    /// <summary>
    /// String names of the cost item fields, so code that reads or writes those fields shares one
    /// spelling; the last-modified pair and the parent link use stored names that differ from their
    /// constant names.
    /// </summary>
    public class CostItemFields
    {
        public const string CreatedDateTime = "CreatedDateTime";
        public const string CreatedBy = "CreatedBy";
        public const string LastModifiedDateTime = "LastModDateTime";
        public const string LastModifiedBy = "LastModBy";

        public const string RecID = "RecId";
        public const string ServiceLinkRecID = "ServiceLink_RecID";
        public const string TransactionId = "TransactionID";
        public const string TransactionSeq = "TransactionSeq";
        public const string Cost = "Cost";
        public const string ServiceName = "ServiceName";
        public const string ServiceLinkCategory = "ServiceLink_Category";
        public const string IsRollupTransaction = "IsRollupTransaction";
        public const string IsRolledup = "IsRolledup";
        public const string RollupAllocation = "RollupAllocation";
        public const string Notes = "Notes";
        public const string DisplayText = "DisplayText";
        public const string UnitCost = "UnitCost";
        public const string Quantity = "Quantity";
        public const string CostDriverLink_RecID = "CostDriverLink_RecID";
        public const string CostDriverLink_Category = "CostDriverLink_Category";
        public const string ParentLink = "ParentLink_RecID";

        public static string TransactionCounter = "TransactionIDCounter";
    }
    #endregion




    #region CostItemRollup
    /// <summary>
    /// One strongly connected component: the vertices popped together from the finder's stack, kept
    /// in pop order.
    /// </summary>
    public class StronglyConnectedComponent : IEnumerable<IVertex>
    {
        private LinkedList<IVertex> list;

        public StronglyConnectedComponent()
        {
            list = new LinkedList<IVertex>();
        }

        public StronglyConnectedComponent(IEnumerable<IVertex> collection)
        {
            list = new LinkedList<IVertex>(collection);
        }

        public void Add(IVertex vertex)
        {
            list.AddLast(vertex);
        }

        public IEnumerator<IVertex> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        public int Count => list.Count;

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// A lone vertex is never flagged as a cycle, even if it depends on itself, because only
        /// components of two or more vertices count.
        /// </summary>
        public bool IsCycle => list.Count > 1;
    }

	/// <summary>
	/// Tarjan's algorithm over IVertex dependencies. The stack, counter and result list live in
	/// fields shared by the recursive calls, so one instance must not run two searches at once.
	/// </summary>
	public class StronglyConnectedComponentFinder
    {
        private StronglyConnectedComponentList stronglyConnectedComponents;
        private Stack<IVertex> stack;
        private int index;

        /// <summary>
        /// Resets the shared state on each run, but not the vertices: each must start with Index
        /// below zero, and vertices already numbered by an earlier run are skipped as visited.
        /// Components come out dependencies first, because a component is emitted only after every
        /// component it reaches.
        /// </summary>
        public StronglyConnectedComponentList DetectCycle(IEnumerable<IVertex> graph)
        {
            stronglyConnectedComponents = new StronglyConnectedComponentList();
            index = 0;
            stack = new Stack<IVertex>();

            foreach (var vertex in graph)
            {
                if (vertex.Index < 0)
                {
                    StrongConnect(vertex);
                }
            }

            return stronglyConnectedComponents;
        }

        private void StrongConnect(IVertex v)
        {
            // Index is the visit order; LowLink starts equal to it and drops to the smallest index
            // reachable while that vertex is still on the stack.
            v.Index = index;
            v.LowLink = index;
            index++;
            stack.Push(v);

            var dependencies = v.Dependencies;

            foreach (var w in dependencies)
            {
                // For an unvisited dependency, recurse first and then inherit its low link, since
                // anything it reaches this vertex reaches too.
                if (w.Index < 0)
                {
                    StrongConnect(w);
                    v.LowLink = Math.Min(v.LowLink, w.LowLink);
                }
                else if (stack.Contains(w))
                {
                    // A dependency still on the stack lies on the current search path, so its
                    // index bounds this vertex's low link.
                    v.LowLink = Math.Min(v.LowLink, w.Index);
                }
            }

            // A vertex whose low link equals its own index is the root of a component, and every
            // vertex above it on the stack belongs to that component. Example: A depends on B and
            // B on A. A gets 0, B gets 1 and lowers to 0 through A, so only A closes a component,
            // popping B and then A.
            if (v.LowLink == v.Index)
            {
                var c = new StronglyConnectedComponent();

                IVertex w;
                do
                {
                    w = stack.Pop();    
                    c.Add(w);
                }
                while (v != w);
                
                stronglyConnectedComponents.Add(c);
            }
        }
    }

    /// <summary>
    /// Components in the order they were found. Both filters are lazy and run again on each
    /// enumeration.
    /// </summary>
    public class StronglyConnectedComponentList : IEnumerable<StronglyConnectedComponent>
    {
        private LinkedList<StronglyConnectedComponent> collection;

        public StronglyConnectedComponentList()
        {
            collection = new LinkedList<StronglyConnectedComponent>();
        }

        public StronglyConnectedComponentList(IEnumerable<StronglyConnectedComponent> collection)
        {
            this.collection = new LinkedList<StronglyConnectedComponent>(collection);
        }

        public void Add(StronglyConnectedComponent scc)
        {
            collection.AddLast(scc);
        }

        public int Count => collection.Count;

        public IEnumerator<StronglyConnectedComponent> GetEnumerator()
        {
            return collection.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return collection.GetEnumerator();
        }

        public IEnumerable<StronglyConnectedComponent> IndependentComponents()
        {
            return this.Where(c => !c.IsCycle);
        }

        public IEnumerable<StronglyConnectedComponent> Cycles()
        {
            return this.Where(c => c.IsCycle);
        }
    }

    /// <summary>
    /// A service in the cost rollup graph and a Tarjan vertex. Both dictionaries map neighbouring
    /// nodes to allocation percents. Equality and hashing use Name only, so two nodes with the same
    /// name are one key, and renaming a node that is already a key stops it being found.
    /// </summary>
    public class ServiceNode : IVertex
    {
        /// <summary>
        /// Entries received from child services through UpdateChildTransactionBucket, kept apart so
        /// they are summed again in later rollups and flagged with the rest.
        /// </summary>
        private List<TransactionEntry> m_RolledupTransactionChanges = new List<TransactionEntry>();
        private List<TransactionEntry> m_Transactions = new List<TransactionEntry>();
        /// <summary>
        /// -1 marks a node the finder has not visited yet.
        /// </summary>
        private int index = -1;
        private int lowlink = -1;

        public ServiceNode(string id, string name)
        {
            ID = id;
            Name = name;
            DependsOn = new Dictionary<ServiceNode, int>(); 
            ConsumedBy = new Dictionary<ServiceNode, int>(); 
        }

        public string ID { get; set; }

        public string Name { get; set; }

        public bool IsDirty { get; private set; }
        public int UpdateCount { get; set; }
        public int InsertCount { get; set; }

        private Dictionary<ServiceNode, int> DependsOn { get; set; } // Dependent
        private Dictionary<ServiceNode, int> ConsumedBy { get; set; } // Consumed by
        public string AllocationCostDriverRecId { get; set; }

        //tarjan node
        public ICollection<IVertex> Dependencies
        {
            // A new list is built on every read, so changes to it do not reach DependsOn.
            get
            {
                var result = new List<IVertex>();
                if (DependsOn != null)
                {
                    result.AddRange(DependsOn.Keys);
                }
                return result;
            }
        }

        public List<TransactionEntry> Transactions => m_Transactions;

        /// <summary>
        /// Sums the child entries, together with this node's own non-rollup entries that are not
        /// yet rolled up, per calendar month, and scales each sum by allocationPercent. Example:
        /// entries of 100 and 60 in one month at 50 percent give one entry dated the first of that
        /// month with value 80 (160 × 0.5). The 100.0M divisor keeps the arithmetic in decimal.
        /// Nothing here marks the sources as rolled up; SetRolledupFlagOnTrans does that.
        /// </summary>
        public List<TransactionEntry> CreateRollupTransactions(int allocationPercent)
        {
            var monthWiseRollups = new List<TransactionEntry>();

            var transToRollup = new List<TransactionEntry>();
            transToRollup.AddRange(m_RolledupTransactionChanges.Where(item => !item.IsRolledup));
            transToRollup.AddRange(m_Transactions.Where(item => !item.IsRolledup && !item.IsRollupTransaction));

            transToRollup.GroupBy(item => new { item.CreatedDateTime.Year, item.CreatedDateTime.Month })
                .ToList()
                .ForEach(item =>
                {
                    monthWiseRollups.Add(new TransactionEntry 
                    { 
                        ServiceName = Name, 
                        Value = item.Sum(transaction => transaction.Value) * (allocationPercent / 100.0M), 
                        CreatedDateTime = new DateTime(item.Key.Year, item.Key.Month, 1), 
                        IsRollupTransaction = true, 
                        RollupAllocation = allocationPercent,
                        AllocationCostDriverRecId = AllocationCostDriverRecId
                    });
                });

            return monthWiseRollups;
        }

        /// <summary>
        /// With a date, only the service's rollup entry in the same month and year matches; without
        /// one, the service's first rollup entry is returned. Returns null when there is no match.
        /// </summary>
        public TransactionEntry GetRollupTransaction(string serviceName, DateTime? date = null)
        {
            if (date != null)
            {
                return m_Transactions.FirstOrDefault(item => item.IsRollupTransaction && item.ServiceName.Equals(serviceName) && item.CreatedDateTime.Month.Equals(date.Value.Month) &&
                    item.CreatedDateTime.Year.Equals(date.Value.Year));
            }
            return m_Transactions.FirstOrDefault(item => item.IsRollupTransaction && item.ServiceName.Equals(serviceName));
        }

        public bool IsLeaf => !DependsOn.Any();

        public IDictionary<ServiceNode, int> GetDependents()
        {
            return DependsOn;
        }

        public bool HasDependent(ServiceNode node)
        {
            return DependsOn != null && DependsOn.ContainsKey(node);
        }

        public IDictionary<ServiceNode, int> GetConsumers()
        {
            return ConsumedBy;
        }

        /// <summary>
        /// Records the link on both sides with the same percent. Dictionary.Add throws for a node
        /// that is already linked, which, given name-based equality, includes any node with the
        /// same name.
        /// </summary>
        public void AddDependent(ServiceNode node, short allocationPercent = 100)
        {
            DependsOn.Add(node, allocationPercent);
            node.ConsumedBy.Add(this, allocationPercent);
        }

        public void AddTransaction(TransactionEntry entry)
        {
            m_Transactions.Add(entry);
        }

        /// <summary>
        /// Stored in the same list as ordinary transactions; the entry's IsRollupTransaction flag
        /// tells them apart.
        /// </summary>
        public void AddRollupTransaction(TransactionEntry entry)
        {
            m_Transactions.Add(entry);
        }

        public bool HasTransactionsToRollup()
        {
            return GetTransactionsToRollup().Count() > 0;
        }

        public bool HasRollupTransactions()
        {
            return m_Transactions.Any(item => item.IsRollupTransaction);
        }

        /// <summary>
        /// Unlike CreateRollupTransactions, this also counts rollup entries.
        /// </summary>
        public IEnumerable<TransactionEntry> GetTransactionsToRollup()
        {
            return m_Transactions.Where(item => !item.IsRolledup);
        }

        /// <summary>
        /// Flags own and child entries alike, and marks the node dirty whatever value is passed.
        /// </summary>
        public void SetRolledupFlagOnTrans(bool applied)
        {
            m_Transactions.ForEach(item => item.IsRolledup = applied);
            m_RolledupTransactionChanges.ForEach(item => item.IsRolledup = applied);
            this.SetDirty(true);
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Each child entry is kept for later rollups and merged into this node's rollup entry with
        /// the same month and service name. When there is no match, the child entry itself becomes
        /// that rollup entry. Example: an existing entry of 30 and a child entry of 20 leave 50.
        /// The node is marked dirty only when at least one entry arrives.
        /// </summary>
        public void UpdateChildTransactionBucket(List<TransactionEntry> childTransactionEntries)
        {
            if (childTransactionEntries != null && childTransactionEntries.Any())
            {
                foreach (var childTransactionEntry in childTransactionEntries)
                {
                    m_RolledupTransactionChanges.Add(childTransactionEntry);

                    // Find the rollup transaction of the same month and service; add the child entry or merge its value into it
                    var rollupTransaction = m_Transactions.FirstOrDefault(item => item.IsRollupTransaction 
                                                                                    && item.CreatedDateTime.Month == childTransactionEntry.CreatedDateTime.Month 
                                                                                    && item.CreatedDateTime.Year == childTransactionEntry.CreatedDateTime.Year
                                                                                    && item.ServiceName.Equals(childTransactionEntry.ServiceName));
                    if (rollupTransaction == null)
                    {
                        AddRollupTransaction(childTransactionEntry);
                    }
                    else
                    {
                        rollupTransaction.Value += childTransactionEntry.Value;
                    }
                }
                this.SetDirty(true);
            }
        }

        public void SetDirty(bool dirty)
        {
            IsDirty = dirty;
        }

        /// <summary>
        /// Runs CostItemRollupProcessor.FillCostItemNodeList for each service with a fresh list and
        /// visited set; the filled lists are not kept and nothing is returned.
        /// </summary>
        public void GetServiceGroups(List<ServiceNode> services)
        {
            foreach (var service in services)
            {
                var listOfMyDependentServices = new List<ServiceNode>();
                CostItemRollupProcessor.FillCostItemNodeList(service, listOfMyDependentServices, new HashSet<string>(), 0);
            }
        }

        /// <summary>
        /// Name alone decides equality, matching GetHashCode below.
        /// </summary>
        protected bool Equals(ServiceNode other)
        {
            return string.Equals(Name, other.Name);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ServiceNode)obj);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }
        /// <summary>
        /// Tarjan state, written by StronglyConnectedComponentFinder.
        /// </summary>
        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        public int LowLink
        {
            get { return lowlink; }
            set { lowlink = value; }
        }
    }
    #endregion

}
