/*
 * A tree node with parent and child links, plus walks that collect ids or nodes up to the root and
 * down through all descendants. AddChildNode and RemoveChildNode keep Parent, ParentId and
 * ChildNodes in step, and the upward id walk throws SearchHierarchyException when a node repeats.
 */
namespace DataLayer
{
    using System.Collections.Generic;

    using SaaS.Shared;

    public class HierarchyItem
    {
        public string Id;

        public string ParentId;

        public HierarchyItem Parent;

        public List<HierarchyItem> ChildNodes = new List<HierarchyItem>();

        public bool Top => (Parent == null);
        public bool Bottom => (ChildNodes == null || ChildNodes.Count == 0);

        /// <summary>
        /// Adding a node already in ChildNodes does nothing. Otherwise the node is first detached
        /// from its previous parent, so it has at most one parent, and its ParentId follows this
        /// node's Id.
        /// </summary>
        public void AddChildNode(HierarchyItem child)
        {
            if (ChildNodes.IndexOf(child) > -1) return;
            if (child.Parent != null) child.Parent.RemoveChildNode(child);
            child.Parent = this;
            child.ParentId = Id;
            ChildNodes.Add(child);
            return;
        }

        public void RemoveChildNode(HierarchyItem child)
        {
            if (ChildNodes.IndexOf(child) < 0) return;
            child.Parent = null;
            // Clearing ParentId as well makes a detached node look like a top node.
            child.ParentId = null;
            ChildNodes.Remove(child);
            return;
        }

        /// <summary>
        /// Returns this node's Id first, then each ancestor up to the root, e.g. [C, B, A] for C
        /// under B under A.
        /// </summary>
        public List<string> GetPathToTop()
        {
            var res = new List<string>();
            GetParentIdRecursive(this, res);
            return res;
        }

        /// <summary>
        /// Descendants come first, then this node and its ancestors; for B in A→B→C the result is
        /// [C, B, A].
        /// </summary>
        public List<string> GetPathToTopAndChildren()
        {
            var res = new List<string>();
            GetChildrenIdRecursive(this, res);
            GetParentIdRecursive(this, res);
            return res;
        }

        /// <summary>
        /// Returns this node's Id followed by its descendants depth-first, each parent before its
        /// children.
        /// </summary>
        public List<string> GetChildrenIds()
        {
            var res = new List<string> {Id};
            GetChildrenIdRecursive(this, res);
            return res;
        }

        public List<HierarchyItem> GetItemsToTop()
        {
            var res = new List<HierarchyItem>();
            GetParentRecursive(this, res);
            return res;
        }

        public List<HierarchyItem> GetItemsToTopAndChildren()
        {
            var res = new List<HierarchyItem>();
            GetChildrenRecursive(this, res);
            GetParentRecursive(this, res);
            return res;
        }

        public List<HierarchyItem> GetChildren()
        {
            var res = new List<HierarchyItem> {this};
            GetChildrenRecursive(this, res);
            return res;
        }

        private static void GetParentIdRecursive(HierarchyItem item, ICollection<string> res)
        {
            // A repeated id means the parent chain loops back on itself.
            if (res.Contains(item.Id)) throw new SearchHierarchyException(S._E("Cyclic node found in tree: '{0}'", item.Id));
            res.Add(item.Id);
            if (item.Top) return;
            GetParentIdRecursive(item.Parent, res);
        }

        private static void GetChildrenIdRecursive(HierarchyItem item, List<string> res)
        {
            if (item.ChildNodes.Count == 0) return;
            foreach (var child in item.ChildNodes)
            {
                // Ids already collected are skipped, but their subtrees are still walked.
                if (!res.Contains(child.Id)) res.Add(child.Id);
                GetChildrenIdRecursive(child, res);
            }
        }

        private static void GetParentRecursive(HierarchyItem item, ICollection<HierarchyItem> res)
        {
            res.Add(item);
            if (item.Parent == null) return;
            GetParentRecursive(item.Parent, res);
        }

        private static void GetChildrenRecursive(HierarchyItem item, ICollection<HierarchyItem> res)
        {
            if (item.ChildNodes.Count == 0) return;
            foreach (var child in item.ChildNodes)
            {
                res.Add(child);
                GetChildrenRecursive(child, res);
            }
        }
    }
}
