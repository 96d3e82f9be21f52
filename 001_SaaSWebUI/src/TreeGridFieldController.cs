/*
 * Builds the flat row list for a tree grid field: a current branch holding the object's existing
 * tree, then an optional selection branch offering nodes that are not already present. Both trees
 * are loaded first as dictionaries of top nodes with children. Each top node becomes a row under
 * its branch root, and each child becomes a parameter row under that node. Every row is a GridItem
 * with eight fixed string columns, and rows are emitted parent first, so a row's ParentRecId
 * appears above it.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI
{
    public partial class TreeGridFieldController
    {
        /// <summary>
        /// Tree entry: Id becomes RecId, ValueText fills the Value column of child rows, and
        /// OtherFields are extra columns copied onto selection rows; Children must not be null for
        /// any listed node.
        /// </summary>
        public class TreeNode
        {
            public string ValueText;
            public string DisplayText;
            public string TypeText;
            public string Id;
            public Dictionary<string, string> OtherFields;
            public List<TreeNode> Children;
        }
        public static List <Dictionary<string, string>> GetTreeGridFieldData(string objectRef, string objectId,MetaDataDefinition.Revisions.R1.TreeGridConfig config , ISessionContext context)
        {
            using (DataLayer.Connection conn = new Connection(context))
            {
                Dictionary<string, TreeNode> currentTreeItems = GetCurrentTree(objectRef, objectId, config, context);
                Dictionary<string, TreeNode> selectionTreeItems = GetSelectionTree(config, context);


                List<Dictionary<string, string>> results = new List<Dictionary<string, string>>();
                // Root row with RecId currentTree and no parent; the current nodes point at this
                // id.
                results.Add(new GridItem("currentTree", config.CurrentBranchLabel,"", "", "false", "false", "false", "false"));
                foreach (TreeNode node in currentTreeItems.Values)
                {
                    // Current nodes show a checkbox that is already ticked, and their children are
                    // unchecked parameter rows; OtherFields of current nodes are not copied.
                    results.Add(new GridItem(node.Id, node.DisplayText, "currentTree", "","false", "true", "true", "false"));

                    foreach(TreeNode child in node.Children)
                    {
                        results.Add(new GridItem(child.Id, child.DisplayText, node.Id,  child.ValueText,"true", "false", "false", "false"));
                    }
                }
                // The selection branch and its root row appear only when the configuration defines
                // a selection branch.
                if(config.SelectionBranch!=null)
                {
                    results.Add(new GridItem("selectionTree", config.SelectionBranchLabel,  "","", "false", "false", "false", "false"));
                    foreach (TreeNode node in selectionTreeItems.Values)
                    {
                        // Nodes are matched by DisplayText, not Id, so a selection node named like
                        // any current node is left out along with its children.
                        if(!currentTreeItems.Where(x => x.Value.DisplayText == node.DisplayText).Any())
                        {
                            GridItem row = new GridItem(node.Id, node.DisplayText, "selectionTree", "", "false", "true", "false", "false");
                            // Extra fields are added only under names not already used, so the
                            // eight fixed columns keep their values.
                            foreach (var i in node.OtherFields)
                            {
                                if (!row.ContainsKey(i.Key))
                                {
                                    row.Add(i.Key, i.Value);
                                }
                            }

                            results.Add(row);

                            foreach (TreeNode child in node.Children)
                            {
                                GridItem childRow = new GridItem(child.Id, child.DisplayText, node.Id, child.ValueText, "true", "false", "false", "false");

                                foreach (var i in child.OtherFields)
                                {
                                    if (!childRow.ContainsKey(i.Key))
                                    {
                                        childRow.Add(i.Key, i.Value);
                                    }
                                }

                                results.Add(childRow);
                            }
                        }
                            
                    }
                }
                return results;
            }
                
        }

        /// <summary>
        /// Row stored as a string map, with flags held as the strings true and false; IsPaged is
        /// false on every row built here.
        /// </summary>
        private class GridItem : Dictionary<string,string>
        {
            public GridItem(string recId, string name, string parentRecId, string value, string isParam,string hasCheckbox, string isChecked, string isPaged)
            {
                this.Add("RecId", recId);
                this.Add("Name", name);
                this.Add("ParentRecId", parentRecId);
                this.Add("Value", value);
                this.Add("IsParam", isParam);
                this.Add("HasCheckbox", hasCheckbox);
                this.Add("IsChecked", isChecked);
                this.Add("IsPaged", isPaged);
            }
        }
    }
}
