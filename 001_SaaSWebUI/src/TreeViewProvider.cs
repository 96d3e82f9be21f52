/*
 * Builds the metadata for a navigation tree with two literal roots, "Business Objects" and "Pick
 * Lists". Each root holds one template node for business object rows, and the pick list template
 * keeps only rows flagged as validation lists. Both templates hold the same lazily loaded
 * "Layouts" container, whose children carry NodeType, TableRef and LayoutName. Every label, fetch
 * field value and filter is an expression parsed by ParseExpression against the current session
 * context, so a parse failure throws while the tree is being built. GetTreeMetaDataAsContainer
 * hands the result to TreeQueryUtils.AsContainer to get a read-only container.
 */
using System;
using System.Collections.Generic;
using System.Web;
using DataLayer;
using HEAT.WebUI;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI
{
    public class TreeViewProvider: ITreeViewProvider
    {
        /// <summary>
        /// Injected session service; SessionContext reads its context again on every access rather
        /// than caching it.
        /// </summary>
        ISimpleSessionService sessionService;
        public TreeViewProvider(ISimpleSessionService sessionService) {
            this.sessionService = sessionService;
        }

        /// <summary>
        /// Returns the service's current context on each access; GetTreeMetadata reads it once for
        /// every expression it parses.
        /// </summary>
        protected ISessionContext SessionContext
        {
            get {
                var hasSession = sessionService.HasSession;
                return sessionService.SessionContext;
            }
        }

        public TreeMetaData GetTreeMetadata()
        {
            // Lazily loaded "Forms" folder. Its TableRef fetch field copies the
            // [OtherObject]TableRef value, and its child template lists rows by Name tagged
            // NodeType "Form", keeping only rows whose TableRef equals that value.
            TreeLiteralContainer forms = new TreeLiteralContainer {
                DisplayName = ParseExpression("$('Forms')", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping> {
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext)),
                },
                LazyLoad = true,
                Children = new List<TreeNode> {
                    new TreeLiteralContainer {
                        DisplayName = ParseExpression("$(Name)", SessionContext),
                        FetchFields = new List<TreeFetchFieldMapping> {
                            new TreeFetchFieldMapping("NodeType", "Form"),
                            new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                        },
                        FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                    }
                }
            };
            // Same shape as the forms folder, but the child rows are tagged NodeType "Grid".
            TreeLiteralContainer lists = new TreeLiteralContainer {
                DisplayName = ParseExpression("$('Lists')", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping> {
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext)),
                },
                LazyLoad = true,
                Children = new List<TreeNode> {
                    new TreeLiteralContainer {
                        DisplayName = ParseExpression("$(Name)", SessionContext),
                        FetchFields = new List<TreeFetchFieldMapping> {
                            new TreeFetchFieldMapping("NodeType", "Grid"),
                            new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                        },
                        FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                    }
                }
            };
            // This single instance is placed in the Children of both businessObjectNode and
            // pickListNode, so a change here affects both branches; its child rows also expose
            // their Name as LayoutName.
            TreeLiteralContainer layouts = new TreeLiteralContainer
            {
                DisplayName = ParseExpression("$('Layouts')", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping> {
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext)),
                },
                LazyLoad = true,
                Children = new List<TreeNode> {
                    new TreeLiteralContainer {
                        DisplayName = ParseExpression("$(Name)", SessionContext),
                        FetchFields = new List<TreeFetchFieldMapping> {
                            new TreeFetchFieldMapping("NodeType", "Layout"),
                            new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                            new TreeFetchFieldMapping("LayoutName", ParseExpression("$(Name)", SessionContext)),
                        },
                        FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                    }
                }
            };
            // No FilterExpression here, so every row appears under "Business Objects";
            // IsValidationList is fetched from PureValidationObject.
            TreeLiteralContainer businessObjectNode = new TreeLiteralContainer {
                DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping> {
                    new TreeFetchFieldMapping("NodeType", "BusinessObjectWithLayouts"),
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                    new TreeFetchFieldMapping("IsValidationList", ParseExpression("$(PureValidationObject)", SessionContext)),
                },
                Children = new List<TreeNode> {layouts},
            };
            // Same fetch fields as businessObjectNode, but a row is kept only when
            // IsValidationList is True.
            TreeLiteralContainer pickListNode = new TreeLiteralContainer {
                DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping> {
                    new TreeFetchFieldMapping("NodeType", "PickListWithLayouts"),
                    new TreeFetchFieldMapping("IsValidationList", ParseExpression("$(PureValidationObject)", SessionContext)),
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                },
                FilterExpression = ParseExpression("$(IsValidationList == True)", SessionContext),
                Children = new List<TreeNode> {layouts},
            };

            // The root containers carry only a label and their single template child, with no
            // fetch fields or filter.
            TreeMetaData treeMeta = new TreeMetaData {
                Roots = new List<TreeNode> {
                    new TreeLiteralContainer {
                        DisplayName = ParseExpression("$('Business Objects')", SessionContext),
                        Children = new List<TreeNode> {businessObjectNode}
                    },
                    new TreeLiteralContainer {
                        DisplayName = ParseExpression("$('Pick Lists')", SessionContext),
                        Children = new List<TreeNode> {pickListNode},
                    }
                }
            };
            return treeMeta;
        }

        /// <summary>
        /// Builds a fresh tree through GetTreeMetadata on every call and then converts it, so parse
        /// errors surface here too.
        /// </summary>
        public MetaDataDefinition.Revisions.R1.ReadOnly.ITreeContainer GetTreeMetaDataAsContainer()
        {
            return SaaS.WebUI.ClientData.TreeQueryUtils.AsContainer(GetTreeMetadata());
        }

        /// <summary>
        /// Parses one expression in the given session scope and returns it only when parsing
        /// succeeded and produced a tree. Otherwise it throws a plain Exception, using the status
        /// message when the parse failed.
        /// </summary>
        public static ExpressionMetaData ParseExpression(string expressionText, ISessionContext sessionContext, string mainTableRef = null, bool checkFields = true) {
            // mainTableRef defaults to null and is passed straight to the status.
            ExpressionStatus.Status status = new ExpressionStatus.Status(sessionContext, mainTableRef);

            // Could be technical debt, but we are parsing fixed values here with absolute confidence that the fields can resolve. 
            // Otherwise, we have all kinds of problem if the parser cannot automatically deduct the scope for level 1-3 fields 
            // without having any expression plus knowing that the DDs don't match the definition.
            status.doNotCheckOtherFields = true;
            // checkFields defaults to true, and passing false turns off field checks as well;
            // checks on other fields stay off in every call.
            status.doNotCheckFields = !checkFields;

            var expression = ExpressionParser2.ParseExpression(expressionText, status);

            // A failed parse throws with ComposeMessage's text, so callers such as GetTreeMetadata
            // stop at the first bad expression.
            if (!status.Ok()) {
                throw new Exception(status.ComposeMessage());
            }
            // Guards against an Ok status paired with an empty tree, which callers would otherwise
            // receive.
            if (expression.Tree == null) {
                throw new Exception("Status is Ok but expression is null.");
            }
            return expression;
        }
    }
}
