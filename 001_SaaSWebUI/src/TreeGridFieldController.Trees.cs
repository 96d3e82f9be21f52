/*
 * Builds two-level trees of branch nodes that hold parameter child nodes, one tree for the
 * branches linked to an object and one for the branches offered for selection. Both trees come
 * from GetTree. GetTree joins a branch table to its parameter table, and for the linked tree also
 * to the object's table filtered by its id. It orders the rows by branch name, then parameter
 * name, and folds the flat rows into a dictionary keyed by branch id.
 */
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
            // The branch and parameter types are fixed constants, so only objectRef and objectId
            // vary.
            return GetTree(SRDSMConst.DataSoftwareBOType, SRDSMConst.InstallationParametersBOType.ToProperBOType(), objectRef, objectId, context);
        }

        /// <summary>
        /// The branches the user can select from, keyed by branch id.
        /// </summary>
        private static Dictionary<string, TreeNode> GetSelectionTree(MetaDataDefinition.Revisions.R1.TreeGridConfig config, ISessionContext context)
        {
            // With no selection branch configured, the result is an empty tree, not an error.
            if (config.SelectionBranch == null)
                return new Dictionary<string, TreeNode>();
            return GetTree(config.SelectionBranch.ToProperBOType(), SRDSMConst.InstallationParametersDefBOType.ToProperBOType(), null, null, context);
        }

        // branches (software) of branchRef, each with its parameters of paramRef as children; only those linked to the object if one is given
        private static Dictionary<string, TreeNode> GetTree(string branchRef, string paramRef, string objectRef, string objectId, ISessionContext context)
        {
            var tree = new Dictionary<string, TreeNode>();
            var q = new ObjectQuery(context);
            var b = q.AddTable(branchRef);
            if (objectRef != null)
            {
                // Joining the object's table and filtering on its key keeps only the branches
                // related to that one object.
                var o = q.AddRelatedTable(null, objectRef.ToProperBOType(), b);
                q.AddWhere(r => r.of[o.TableKey, o.Table.PrimaryKeyFieldRef] == objectId);
            }
            var p = q.AddRelatedTable(null, paramRef, b);
            q.AddFields(b.TableKey, b.Table.PrimaryKeyFieldRef, SRDSMConst.NameFieldName, SRDSMConst.DSMSoftwareTypeFieldName, SRDSMConst.DSMIdFieldName, SRDSMConst.DescriptionFieldName);
            q.AddFields(p.TableKey, p.Table.PrimaryKeyFieldRef, SRDSMConst.ParameterName, SRDSMConst.ParameterTypeFieldName, SRDSMConst.TextValueFieldName);
            // This ordering fixes the order of each branch's children. The order of branches in
            // the returned dictionary is not guaranteed by the dictionary itself.
            q.AddOrderBy(r => r.of[b.TableKey, SRDSMConst.NameFieldName]);
            q.AddOrderBy(r => r.of[p.TableKey, SRDSMConst.ParameterName]);
            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    string id = r.of[b.TableKey, b.Table.PrimaryKeyFieldRef].FetchString();
                    // Each row repeats its branch's fields, so the node is built from the first
                    // row of a branch and later rows only add children. For example, rows (B1,P1),
                    // (B1,P2) and (B2, no parameter) give B1 two children and B2 none.
                    if (!tree.TryGetValue(id, out TreeNode branch))
                    {
                        string type = r.of[b.TableKey, SRDSMConst.DSMSoftwareTypeFieldName].FetchString();
                        tree[id] = branch = new TreeNode
                        {
                            Id = id,
                            DisplayText = r.of[b.TableKey, SRDSMConst.NameFieldName].FetchString(),
                            TypeText = type,
                            Children = new List<TreeNode>(),
                            OtherFields = new Dictionary<string, string>
                            {
                                { SRDSMConst.DSMSoftwareTypeFieldName, type },
                                { SRDSMConst.DSMIdFieldName, r.of[b.TableKey, SRDSMConst.DSMIdFieldName].FetchString() },
                                { SRDSMConst.DescriptionFieldName, r.of[b.TableKey, SRDSMConst.DescriptionFieldName].FetchString() }
                            }
                        };
                    }
                    string paramId = r.of[p.TableKey, p.Table.PrimaryKeyFieldRef].FetchString();
                    // A row with no parameter id adds no child, so its branch still appears with
                    // an empty child list.
                    if (!string.IsNullOrEmpty(paramId))
                    {
                        string paramType = r.of[p.TableKey, SRDSMConst.ParameterTypeFieldName].FetchString();
                        branch.Children.Add(new TreeNode
                        {
                            Id = paramId,
                            DisplayText = r.of[p.TableKey, SRDSMConst.ParameterName].FetchString(),
                            ValueText = r.of[p.TableKey, SRDSMConst.TextValueFieldName].FetchString(),
                            TypeText = paramType,
                            OtherFields = new Dictionary<string, string> { { SRDSMConst.ParameterTypeFieldName, paramType } }
                        });
                    }
                }
            }
            return tree;
        }
    }
}
