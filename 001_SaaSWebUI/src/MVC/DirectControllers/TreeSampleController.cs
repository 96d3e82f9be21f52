/*
 * Serves tree definitions and tree node data to a client through direct-call actions on a
 * session-bound controller. GetTreeMeta first looks the requested id up in stored read-only
 * metadata. When nothing is found, it falls back to a tree definition built in code by
 * GetTreeMetaData, wraps the result as a container and returns it as JSON. The builders nest
 * literal, group-by, record-select, relationship and self-relationship containers, and compile
 * every display name, filter, condition and computed fetch field through ParseExpression with the
 * current SessionContext, once per call. GetObjectLayoutTree is a separate path that loads one
 * node's children: it rebuilds a container from client JSON and has a TreeDataProvider run a query
 * picked by container type.
 */
using HEAT.WebUI;

namespace SaaS.WebUI.MVC.DirectControllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DataLayer;
    using Ext.Direct.Mvc;
    using JsonReadWrite;
    using Logging;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using Newtonsoft.Json;
    using SaaS.Shared;
    using SaaS.WebUI.ClientData;
    using SaaS.WebUI.ClientData.Grid;
    using SaaS.WebUI.ClientData.Tree;
    using TreeDataProvider = ClientData.TreeDataProvider;
    using ClientTreeNode = HEAT.WebUI.ClientObjectQuery.TreeNode;
    using TreeNode = MetaDataDefinition.Revisions.R1.TreeNode;
    using TreeResponse = HEAT.WebUI.ClientObjectQuery.TreeResponse;
    using static DataLayer.Security.Authorization;
    using Status = DataLayer.ExpressionStatus.Status;

    public partial class TreeSampleController : SessionDirectController
    {
        /// <summary>
        /// Only forwards the session service to the base controller; this constructor sets up no
        /// state of its own, so every request starts from the same empty controller.
        /// </summary>
        public TreeSampleController(ISimpleSessionService session) : base(session)
        {
        }

        /// <summary>
        /// Returns the tree definition for id as a JSON container. A non-empty id is first looked
        /// up in read-only metadata for the current session; a null or empty id skips that lookup.
        /// In both cases a null result falls through to GetTreeMetaData. So an id such as "3" with
        /// no stored entry still yields the built-in sample, and an id that is neither stored nor a
        /// known sample yields tree 7.
        /// </summary>
        public DirectResult GetTreeMeta(String id)
        {
            // Everything below, including every ParseExpression call made while a builder runs,
            // sits inside this try. A bad expression in a sample therefore surfaces as the
            // DirectException thrown in the catch, carrying the parser's message.
            try
            {
                // Stays null when id is null or empty, which is what routes such ids straight to
                // the built-in samples.
                ITreeMetaData meta = null;

                // IsNullOrEmpty does not trim, so an id made only of spaces still goes to the
                // metadata store and, if not found there, to the switch default.
                if (!string.IsNullOrEmpty(id))
                    meta = Meta.Readonly.Get<ITreeMetaData>(id, SessionContext);

                // A null here covers both the skipped lookup and an id the store does not know.
                // Whenever the store returns an entry, it is used and the code-built sample with
                // the same id is never built.
                if (meta == null)
                    meta = GetTreeMetaData(id);

                // The JSON is produced from the container that TreeQueryUtils.AsContainer returns,
                // not from the metadata object itself, so stored and code-built definitions leave
                // through the same conversion.
                var container = TreeQueryUtils.AsContainer(meta);

                return Json(container);
            }
            catch (Exception ex)
            {
                // Keeps the original message and chains ex as inner exception, so the direct-call
                // layer always receives a DirectException, whatever the original exception type
                // was.
                throw new DirectException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Maps an id to a tree definition built in code. Matching is exact and case-sensitive, so
        /// "layout" does not hit "Layout". A null id matches no case label in a C# string switch
        /// and takes the default arm, as does an empty string, so GetTreeMeta called with an empty
        /// id ends here and gets tree 7.
        /// </summary>
        private TreeMetaData GetTreeMetaData(String id)
        {
            switch (id)
            {
                // Each arm calls a builder that creates a fresh TreeMetaData and parses all its
                // expressions again, so nothing is cached between requests and every call pays the
                // parsing cost.
                case "1":
                    return GetTreeMeta1();
                case "2":
                    return GetTreeMeta2();
                case "3":
                    return GetTreeMeta3();
                case "4":
                    return GetTreeMeta4();
                case "5":
                    return GetTreeMeta5();
                // The two layout ids build business-object browsers rather than the CI trees of
                // the numeric ids; "LayoutWithPickList" adds a second root for pick lists, which
                // "Layout" lacks.
                case "Layout":
                    return GetObjectsAndLayouts1();
                case "LayoutWithPickList":
                    return GetObjectsAndLayouts2();
                // The explicit "7" arm and the default arm call the same builder, so "7" and any
                // unknown id return identical trees.
                case "7":
                    return GetTreeMeta7();
                default:
                    return GetTreeMeta7();
            }
        }

        /// <summary>
        /// Smallest sample: one literal root with fixed text, holding a single self-relationship
        /// container on the OrganizationalUnit# table. Unlike the counterpart in GetTreeMeta3, this
        /// container sets no FetchFields, ParentIdProperty or FetchDepth, so how levels link and
        /// how many load are left to the container's own defaults.
        /// </summary>
        private TreeMetaData GetTreeMeta1()
        {
            return new TreeMetaData
            {
                Roots = new List<TreeNode>
                {
                    new TreeLiteralContainer
                    {
                        // The quoted argument inside $('...') gives fixed label text for the root,
                        // while unquoted forms such as $(Name) below take a field of each fetched
                        // record.
                        DisplayName = ParseExpression("$('Tree From BO')", SessionContext),
                        Children = new List<TreeNode>
                        {
                            new TreeSelfRelationshipContainer
                            {
                                // TableRef carries the trailing # used for tables throughout these
                                // samples, and TreeRelationshipTag is the same name without it;
                                // the two are set together here.
                                DisplayName = ParseExpression("$(Name)", SessionContext),
                                TableRef = "OrganizationalUnit#",
                                TreeRelationshipTag = "OrganizationalUnit",
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds two independent roots. The first shows an organizational-unit hierarchy linked
        /// through an IdForChild fetch field and loaded with FetchDepth 3. The second groups CI#
        /// records by CIType, lists each group's records, and under each record offers relationship
        /// containers that only apply to some CI types.
        /// </summary>
        private TreeMetaData GetTreeMeta3()
        {
            return new TreeMetaData
            {
                Roots = new List<TreeNode>
                {
                    new TreeLiteralContainer
                    {
                        // The cast to ExpressionMetaData picks the constructor overload that takes
                        // an expression; a bare null would be ambiguous with the two-string
                        // overload used in later samples. As a result, the root declares the
                        // IdForChild field but assigns it no expression, so the root itself
                        // supplies no id value under that name.
                        DisplayName = ParseExpression("$('OrgUnit')", SessionContext),
                        FetchFields = new List<TreeFetchFieldMapping>
                        {
                            new TreeFetchFieldMapping("IdForChild", (ExpressionMetaData)null)
                        },
                        Children = new List<TreeNode>
                        {
                            new TreeSelfRelationshipContainer
                            {
                                // Each fetched unit stores its own RecId under IdForChild, and
                                // ParentIdProperty names that same field. The field one level
                                // writes is therefore the one the level below reads as its parent
                                // id; renaming one side and not the other breaks the link between
                                // levels. FetchDepth is 3 here, whereas GetTreeMeta1 leaves it
                                // unset.
                                FetchFields = new List<TreeFetchFieldMapping>
                                {
                                    new TreeFetchFieldMapping("IdForChild", ParseExpression("$(RecId)", SessionContext))
                                },
                                ParentIdProperty = "IdForChild",
                                DisplayName = ParseExpression("$(Name)", SessionContext),
                                TableRef = "OrganizationalUnit#",
                                TreeRelationshipTag = "OrganizationalUnit",
                                FetchDepth = 3
                            }
                        }
                    },
                    new TreeLiteralContainer
                    {
                        DisplayName = ParseExpression("$('CIs')", SessionContext),
                        Children = new List<TreeNode>
                        {
                            new TreeGroupByContainer
                            {
                                // The group-by container splits CI# records on CIType and labels
                                // each group with the CIType value; LazyLoad is set on this level
                                // and on the record level below.
                                DisplayName = ParseExpression("$(CIType)", SessionContext),
                                TableRef = "CI#",
                                GroupByField = "CIType",
                                LazyLoad = true,
                                Children = new List<TreeNode>
                                {
                                    new TreeSelectBOContainer
                                    {
                                        // Keeps records whose CIType equals the Id read through
                                        // [OtherObject]. Beneath the CIType group above, that
                                        // compares each record with the group's value, for example
                                        // Server records under the Server group. CIType is fetched
                                        // with no expression because the conditions on the child
                                        // containers test it.
                                        DisplayName = ParseExpression("$(Name)", SessionContext),
                                        TableRef = "CI#",
                                        FilterExpression = ParseExpression("$(CIType == [OtherObject]Id)", SessionContext),
                                        LazyLoad = true,
                                        FetchFields = new List<TreeFetchFieldMapping>
                                        {
                                            new TreeFetchFieldMapping("CIType")
                                        },
                                        Children = new List<TreeNode>
                                        {
                                            new TreeRelationshipContainer
                                            {
                                                // ShouldApplyContainer makes each relationship
                                                // branch depend on the fetched CIType. A Computer
                                                // record gets the component branch, narrowed by
                                                // FilterExpression to installed applications and
                                                // labelled by DisplayName. A Server record gets the
                                                // event branch labelled by Description. A record of
                                                // any other type gets neither branch.
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Computer')", SessionContext),
                                                DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                                                TableRef = "CI#",
                                                RelationshipKey = "BRADALIN_CIComponent#.CIAssociatedBRADALIN_CIComponent",
                                                FilterExpression = ParseExpression("$(BRADALIN_CIComponentType == 'InstalledApplication')", SessionContext)
                                            },
                                            new TreeRelationshipContainer
                                            {
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Server')", SessionContext),
                                                DisplayName = ParseExpression("$(Description)", SessionContext),
                                                TableRef = "CI#",
                                                RelationshipKey = "Bradalin_EVT_Event#.Event"
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Repeats the CI hierarchy of GetTreeMeta3's second root without the organizational-unit
        /// root. Every level also carries fixed fetch fields that tag its nodes with a NodeType and
        /// with the object, layout, view, grid or form names belonging to that node.
        /// </summary>
        private TreeMetaData GetTreeMeta4()
        {
            return new TreeMetaData
            {
                Roots = new List<TreeNode>
                {
                    new TreeLiteralContainer
                    {
                        // The two-string overload sets each field to fixed text, so the root node
                        // always carries NodeType Layout, object CI#, layout CI and view gridView,
                        // whatever is beneath it.
                        DisplayName = ParseExpression("$('CIs')", SessionContext),
                        FetchFields = new List<TreeFetchFieldMapping>
                        {
                            new TreeFetchFieldMapping("NodeType", "Layout"),
                            new TreeFetchFieldMapping("BusinessObject", "CI#"),
                            new TreeFetchFieldMapping("LayoutName", "CI"),
                            new TreeFetchFieldMapping("ViewName", "gridView"),
                        },
                        Children = new List<TreeNode>
                        {
                            new TreeGroupByContainer
                            {
                                // Subtype is the only group field computed per group: a group with
                                // CIType Server gets 'CI.Server', and one with Computer gets
                                // 'CI.Computer'. NodeType ListGroup and GridName CI are the same
                                // for every group.
                                DisplayName = ParseExpression("$(CIType)", SessionContext),
                                TableRef = "CI#",
                                GroupByField = "CIType",
                                FetchFields = new List<TreeFetchFieldMapping>
                                {
                                    new TreeFetchFieldMapping("NodeType", "ListGroup"),
                                    new TreeFetchFieldMapping("Subtype", ParseExpression("$('CI.' + CIType)", SessionContext)),
                                    new TreeFetchFieldMapping("GridName", "CI")
                                },
                                LazyLoad = true,
                                Children = new List<TreeNode>
                                {
                                    new TreeSelectBOContainer
                                    {
                                        // Records carry NodeType Record next to the CIType field.
                                        // CIType has to stay in this list, because the
                                        // ShouldApplyContainer conditions of the children read it.
                                        DisplayName = ParseExpression("$(Name)", SessionContext),
                                        TableRef = "CI#",
                                        FilterExpression = ParseExpression("$(CIType == [OtherObject]Id)", SessionContext),
                                        LazyLoad = true,
                                        FetchFields = new List<TreeFetchFieldMapping>
                                        {
                                            new TreeFetchFieldMapping("CIType"),
                                            new TreeFetchFieldMapping("NodeType", "Record")
                                        },
                                        Children = new List<TreeNode>
                                        {
                                            new TreeRelationshipContainer
                                            {
                                                // Besides NodeType Record, each relationship branch
                                                // names its own BusinessObject and FormName, so a
                                                // child node points at the related table and form
                                                // rather than at the parent CI# record. The Computer
                                                // branch keeps the installed-application filter from
                                                // GetTreeMeta3.
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Computer')", SessionContext),
                                                DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                                                TableRef = "CI#",
                                                RelationshipKey = "BRADALIN_CIComponent#.CIAssociatedBRADALIN_CIComponent",
                                                FilterExpression = ParseExpression("$(BRADALIN_CIComponentType == 'InstalledApplication')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("NodeType", "Record"),
                                                    new TreeFetchFieldMapping("BusinessObject", "BRADALIN_CIComponent#"),
                                                    new TreeFetchFieldMapping("FormName", "BRADALIN_CIComponent")
                                                }
                                            },
                                            new TreeRelationshipContainer
                                            {
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Server')", SessionContext),
                                                DisplayName = ParseExpression("$(Description)", SessionContext),
                                                TableRef = "CI#",
                                                RelationshipKey = "Bradalin_EVT_Event#.Event",
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("NodeType", "Record"),
                                                    new TreeFetchFieldMapping("BusinessObject", "Bradalin_EVT_Event#"),
                                                    new TreeFetchFieldMapping("FormName", "Bradalin_EVT_Event.DefaultForm")
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        
        }

        /// <summary>
        /// Extends the CI tree in three ways. Group labels include a record count, and group fetch
        /// fields vary with CIType. Under each record, related items sit inside labelled folders
        /// instead of bare relationship containers. Each folder copies the record's id into
        /// ParentId, and its single relationship child names ParentId as its ParentIdProperty, so
        /// the record's id reaches the related-record query through the folder level.
        /// </summary>
        private TreeMetaData GetTreeMeta5()
        {
            return new TreeMetaData
            {
                Roots = new List<TreeNode>
                {
                    new TreeLiteralContainer
                    {
                        // The root's fixed fields match the root of GetTreeMeta4 exactly; only the
                        // levels below differ.
                        DisplayName = ParseExpression("$('CIs')", SessionContext),
                        FetchFields = new List<TreeFetchFieldMapping>
                        {
                            new TreeFetchFieldMapping("NodeType", "Layout"),
                            new TreeFetchFieldMapping("BusinessObject", "CI#"),
                            new TreeFetchFieldMapping("LayoutName", "CI"),
                            new TreeFetchFieldMapping("ViewName", "gridView"),
                        },
                        Children = new List<TreeNode>
                        {
                            new TreeGroupByContainer
                            {
                                // The label joins the group id with the count that Aggregate
                                // stores as TotalCount: a Server group of 12 records shows
                                // 'Server(12)'. The label and the Aggregate must use the same
                                // TotalCount name. Per group, NodeType is Layout and LayoutName
                                // 'CI.Service' only for Service, otherwise ListGroup with an empty
                                // LayoutName, and BusinessObject joins the text: Computer gives
                                // 'CI#Computer'.
                                DisplayName = ParseExpression("$(id + '(' + TotalCount + ')')", SessionContext),
                                TableRef = "CI#",
                                GroupByField = "CIType",
                                Aggregate = new TreeFetchFieldMapping("TotalCount", ParseExpression("$(COUNT(CIType))", SessionContext)),
                                FetchFields = new List<TreeFetchFieldMapping>
                                {
                                    new TreeFetchFieldMapping("NodeType", ParseExpression("$(if CIType == 'Service' then 'Layout' else 'ListGroup')", SessionContext)),
                                    new TreeFetchFieldMapping("GridName", "CI"),
                                    new TreeFetchFieldMapping("BusinessObject", ParseExpression("$('CI#' + CIType)", SessionContext)),
                                    new TreeFetchFieldMapping("LayoutName", ParseExpression("$(if CIType == 'Service' then 'CI.Service' else '')", SessionContext)),
                                    new TreeFetchFieldMapping("ViewName", "gridView"),
                                },
                                LazyLoad = true,
                                Children = new List<TreeNode>
                                {
                                    new TreeSelectBOContainer
                                    {
                                        // Unlike GetTreeMeta4, this record level sets no LazyLoad;
                                        // LazyLoad is set instead on each folder below. CIType and
                                        // NodeType Record are fetched as before.
                                        DisplayName = ParseExpression("$(Name)", SessionContext),
                                        TableRef = "CI#",
                                        FilterExpression = ParseExpression("$(CIType == [OtherObject]Id)", SessionContext),
                                        FetchFields = new List<TreeFetchFieldMapping>
                                        {
                                            new TreeFetchFieldMapping("CIType"),
                                            new TreeFetchFieldMapping("NodeType", "Record")
                                        },
                                        Children = new List<TreeNode>
                                        {
                                            new TreeLiteralContainer
                                            {
                                                // Software and Network apply only to Computer
                                                // records and Events only to Server records, while
                                                // Changes and Incidents apply to every type except
                                                // AccessPoint. So a Computer record shows four
                                                // folders, a Server three, an AccessPoint none and
                                                // any other type two. Each folder's ParentId is the
                                                // record id read through [OtherObject].
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Computer')", SessionContext),
                                                DisplayName = ParseExpression("$('Software')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // ParentIdProperty ParentId reads the id the
                                                        // enclosing Software folder stored, tying these
                                                        // installed-application components to the CI record
                                                        // above the folder rather than to the folder itself.
                                                        DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "BRADALIN_CIComponent#.CIAssociatedBRADALIN_CIComponent",
                                                        FilterExpression = ParseExpression("$(BRADALIN_CIComponentType == 'InstalledApplication')", SessionContext),
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "BRADALIN_CIComponent#"),
                                                            new TreeFetchFieldMapping("FormName", "BRADALIN_CIComponent")
                                                        }
                                                    }
                                                }
                                            },
                                            new TreeLiteralContainer
                                            {
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Computer')", SessionContext),
                                                DisplayName = ParseExpression("$('Network')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // Uses the same relationship key as the Software
                                                        // folder and differs only in the component-type
                                                        // filter, NetworkAdapter instead of
                                                        // InstalledApplication, so the two folders split one
                                                        // relationship by type.
                                                        DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "BRADALIN_CIComponent#.CIAssociatedBRADALIN_CIComponent",
                                                        FilterExpression = ParseExpression("$(BRADALIN_CIComponentType == 'NetworkAdapter')", SessionContext),
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "BRADALIN_CIComponent#"),
                                                            new TreeFetchFieldMapping("FormName", "BRADALIN_CIComponent")
                                                        }
                                                    }
                                                }
                                            },
                                            new TreeLiteralContainer
                                            {
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Server')", SessionContext),
                                                DisplayName = ParseExpression("$('Events')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // The event relationship has no FilterExpression, so
                                                        // every related event is listed, labelled by
                                                        // Description and pointing at the default event
                                                        // form.
                                                        DisplayName = ParseExpression("$(Description)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "Bradalin_EVT_Event#.Event",
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "Bradalin_EVT_Event#"),
                                                            new TreeFetchFieldMapping("FormName", "Bradalin_EVT_Event.DefaultForm")
                                                        }
                                                    }
                                                }
                                            },
                                            new TreeLiteralContainer
                                            {
                                                ShouldApplyContainer = ParseExpression("$(CIType != 'AccessPoint')", SessionContext),
                                                DisplayName = ParseExpression("$('Changes')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // Changes are labelled by Subject and point at the
                                                        // Change# object and its brief form; like every
                                                        // folder child here, they link through ParentId.
                                                        DisplayName = ParseExpression("$(Subject)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "Change#.",
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "Change#"),
                                                            new TreeFetchFieldMapping("FormName", "Change.Brief.new")
                                                        }
                                                    }
                                                }
                                            },
                                            new TreeLiteralContainer
                                            {
                                                ShouldApplyContainer = ParseExpression("$(CIType != 'AccessPoint')", SessionContext),
                                                DisplayName = ParseExpression("$('Incidents')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // Incidents mirror Changes, with Subject as the
                                                        // label and the Incident# object and its header form
                                                        // as targets.
                                                        DisplayName = ParseExpression("$(Subject)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "Incident#.",
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "Incident#"),
                                                            new TreeFetchFieldMapping("FormName", "IndcidentHeader")
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        
        }

        /// <summary>
        /// Builds the business-object browser with a second root for pick lists. The Forms, Lists
        /// and Layouts folders are built first as locals because the business-object node lists
        /// them as children. That Children list, not the order the locals are declared in, sets
        /// their order: Layouts, Forms, Lists.
        /// </summary>
        private TreeMetaData GetObjectsAndLayouts2()
        {
            // Each folder copies TableRef from [OtherObject] into its own fields, and its child
            // keeps only entries whose TableRef equals the value read through [OtherObject]. A
            // business object with TableRef Change# therefore lists only the forms whose TableRef
            // is Change#.
            var forms = new TreeLiteralContainer
            {
                DisplayName = ParseExpression("$('Forms')", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping>{
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext))
                },
                LazyLoad = true,
                Children = new List<TreeNode>
                {
                   new TreeLiteralContainer
                   {
                       // Form entries are tagged NodeType Form and carry their own TableRef, so a
                       // selected form node still names the object it belongs to.
                       DisplayName = ParseExpression("$(Name)", SessionContext),
                       FetchFields = new List<TreeFetchFieldMapping>
                       {
                           new TreeFetchFieldMapping("NodeType", "Form"),
                           new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                       },
                       FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                   },
                }
            };

            // Lists are built the same way as Forms; only the entry NodeType differs, Grid instead
            // of Form.
            var lists = new TreeLiteralContainer
            {
                DisplayName = ParseExpression("$('Lists')", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping>{
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext))
                },
                LazyLoad = true,
                Children = new List<TreeNode>
                {
                   new TreeLiteralContainer
                   {
                       // The entry keeps its own TableRef alongside NodeType Grid, matching what
                       // Form entries carry.
                       DisplayName = ParseExpression("$(Name)", SessionContext),
                       FetchFields = new List<TreeFetchFieldMapping>
                       {
                           new TreeFetchFieldMapping("NodeType", "Grid"),
                           new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                       },
                       FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                   },
                }
            };

            // Layouts follow the same folder pattern. Each layout entry additionally copies its
            // Name into LayoutName, which the layout-view level below reads as its parent link.
            var layouts = new TreeLiteralContainer
            {
                DisplayName = ParseExpression("$('Layouts')", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping>{
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext))
                },
                LazyLoad = true,
                Children = new List<TreeNode>
                {
                   new TreeLiteralContainer
                   {
                       // For each layout entry, the label and LayoutName are both the layout's
                       // Name, so a layout named CI is shown as CI and passes CI down to its
                       // views.
                       DisplayName = ParseExpression("$(Name)", SessionContext),
                       FetchFields = new List<TreeFetchFieldMapping>
                       {
                           new TreeFetchFieldMapping("NodeType", "Layout"),
                           new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                           new TreeFetchFieldMapping("LayoutName", ParseExpression("$(Name)", SessionContext)),
                       },
                       FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                       Children = new List<TreeNode>
                       {
                           new TreeRelationshipContainer
                           {
                                // ParentIdProperty LayoutName ties each view to the layout above.
                                // This container sets no TableRef or RelationshipKey, and its only
                                // fetch field is NodeType LayoutView, the one value
                                // GetObjectLayoutTree maps to LayoutViewTreeQuery. Changing that
                                // text makes GetObjectLayoutTree throw NotImplementedException for
                                // this container.
                                ParentIdProperty = "LayoutName",
                                DisplayName = ParseExpression("$(Name)", SessionContext),
                                FetchFields = new List<TreeFetchFieldMapping>
                                {
                                    new TreeFetchFieldMapping("NodeType", "LayoutView"),
                                },
                           }
                       }
                   }
                }
            };

            // IsValidationList is fetched from PureValidationObject, but this node sets no
            // FilterExpression, unlike pickList below, so the business-object list is not narrowed
            // by that flag.
            var businessObject = new TreeLiteralContainer
            {
                DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping>
                {
                    new TreeFetchFieldMapping("NodeType", "BusinessObject"),
                    new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                    new TreeFetchFieldMapping("IsValidationList", ParseExpression("$(PureValidationObject)", SessionContext))
                },
                Children = new List<TreeNode> { layouts, forms, lists }
            };

            // The filter tests IsValidationList == True, the field this node fetches from
            // PureValidationObject, so only objects whose flag is true are kept under Pick Lists;
            // these nodes have no Layouts, Forms or Lists children.
            var pickList = new TreeLiteralContainer
            {
                DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                FetchFields = new List<TreeFetchFieldMapping>
                {
                    new TreeFetchFieldMapping("NodeType", "PickList"),
                    new TreeFetchFieldMapping("IsValidationList", ParseExpression("$(PureValidationObject)", SessionContext))
                },
                FilterExpression = ParseExpression("$(IsValidationList == True)", SessionContext)
            };

            // Two roots with fixed labels, Business Objects and Pick Lists, each holding exactly
            // one container as its only child.
            return new TreeMetaData
            {
                Roots = new List<TreeNode>
                {
                    new TreeLiteralContainer
                    {
                        DisplayName = ParseExpression("$('Business Objects')", SessionContext),
                        Children = new List<TreeNode> { businessObject }
                    },
                    new TreeLiteralContainer
                    {
                        DisplayName = ParseExpression("$('Pick Lists')", SessionContext),
                        Children = new List<TreeNode> { pickList }
                    }
                }
            };
        }
        /// <summary>
        /// Builds the same business-object subtree as GetObjectsAndLayouts2, written inline under a
        /// single root, with no Pick Lists root and no IsValidationList field. Its folders appear
        /// in the same order: Layouts, Forms, Lists.
        /// </summary>
        private TreeMetaData GetObjectsAndLayouts1()
        {
            return new TreeMetaData
            {
                Roots = new List<TreeNode>
                {
                    new TreeLiteralContainer
                    {
                        // The root label reads DisplayName rather than fixed text, so the top
                        // level itself is the business-object level, with no fixed heading above
                        // it as in GetObjectsAndLayouts2.
                        DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                        FetchFields = new List<TreeFetchFieldMapping>
                        {
                            new TreeFetchFieldMapping("NodeType", "BusinessObject"),
                            new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                        },
                        Children = new List<TreeNode>
                        {
                            new TreeLiteralContainer
                            {
                                // The folder copies the business object's TableRef through
                                // [OtherObject], the value its layout entries are filtered
                                // against.
                                DisplayName = ParseExpression("$('Layouts')", SessionContext),
                                FetchFields = new List<TreeFetchFieldMapping>{
                                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext))
                                },
                                LazyLoad = true,
                                Children = new List<TreeNode>
                                {
                                    new TreeLiteralContainer
                                    {
                                        // Layout entries are filtered to the folder's TableRef and
                                        // copy their Name into LayoutName for the view level.
                                        DisplayName = ParseExpression("$(Name)", SessionContext),
                                        FetchFields = new List<TreeFetchFieldMapping>
                                        {
                                            new TreeFetchFieldMapping("NodeType", "Layout"),
                                            new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                                            new TreeFetchFieldMapping("LayoutName", ParseExpression("$(Name)", SessionContext)),
                                        },
                                        FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                                        Children = new List<TreeNode>
                                        {
                                            new TreeRelationshipContainer
                                            {
                                                // This is the same layout-view container as in
                                                // GetObjectsAndLayouts2: LayoutName from the layout
                                                // above is its parent link, and NodeType LayoutView
                                                // is what GetObjectLayoutTree uses to choose its
                                                // query.
                                                DisplayName = ParseExpression("$(Name)", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("NodeType", "LayoutView"),
                                                },
                                                ParentIdProperty = "LayoutName",
                                            }
                                        }
                                    }
                                }
                            },
                            new TreeLiteralContainer
                            {
                                DisplayName = ParseExpression("$('Forms')", SessionContext),
                                FetchFields = new List<TreeFetchFieldMapping>{
                                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext))
                                },
                                LazyLoad = true,
                                Children = new List<TreeNode>
                                {
                                    new TreeLiteralContainer
                                    {
                                        // Form entries keep only those whose TableRef equals the
                                        // one the Forms folder copied from the business object.
                                        DisplayName = ParseExpression("$(Name)", SessionContext),
                                        FetchFields = new List<TreeFetchFieldMapping>
                                        {
                                            new TreeFetchFieldMapping("NodeType", "Form"),
                                            new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                                        },
                                        FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                                    }
                                }
                            },
                            new TreeLiteralContainer
                            {
                                DisplayName = ParseExpression("$('Lists')", SessionContext),
                                FetchFields = new List<TreeFetchFieldMapping>{
                                    new TreeFetchFieldMapping("TableRef", ParseExpression("$([OtherObject]TableRef)", SessionContext))
                                },
                                LazyLoad = true,
                                Children = new List<TreeNode>
                                {
                                    new TreeLiteralContainer
                                    {
                                        // Lists differ from Forms only in tagging entries NodeType
                                        // Grid.
                                        DisplayName = ParseExpression("$(Name)", SessionContext),
                                        FetchFields = new List<TreeFetchFieldMapping>
                                        {
                                            new TreeFetchFieldMapping("NodeType", "Grid"),
                                            new TreeFetchFieldMapping("TableRef", ParseExpression("$(TableRef)", SessionContext)),
                                        },
                                        FilterExpression = ParseExpression("$(TableRef == [OtherObject]TableRef)", SessionContext),
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the default tree, used for "7" and for any unknown id. It follows GetTreeMeta5,
        /// except that every group is a Layout node with layout and view names derived from CIType.
        /// The Changes and Incidents folders also carry no condition, so they appear under every
        /// record.
        /// </summary>
        private TreeMetaData GetTreeMeta7()
        {
            return new TreeMetaData
            {
                Roots = new List<TreeNode>
                {
                    new TreeLiteralContainer
                    {
                        // The root's fixed fields are NodeType Layout on CI# with layout CI and
                        // view gridView, identical to the roots of GetTreeMeta4 and GetTreeMeta5.
                        DisplayName = ParseExpression("$('CIs')", SessionContext),
                        FetchFields = new List<TreeFetchFieldMapping>
                        {
                            new TreeFetchFieldMapping("NodeType", "Layout"),
                            new TreeFetchFieldMapping("BusinessObject", "CI#"),
                            new TreeFetchFieldMapping("LayoutName", "CI"),
                            new TreeFetchFieldMapping("ViewName", "gridView"),
                        },
                        Children = new List<TreeNode>
                        {
                            new TreeGroupByContainer
                            {
                                // The label is shown as, for example, 'Phone(7)' for seven Phone
                                // records. Per group, BusinessObject joins 'CI#' with the type.
                                // LayoutName is 'CI.' plus the type, except VirtualServer, which
                                // maps to 'CI.VirtualServer1'. ViewName is ListView for Phone and
                                // VirtualServer and gridView otherwise. So Phone gives CI#Phone,
                                // CI.Phone and ListView, and Server gives CI#Server, CI.Server and
                                // gridView.
                                DisplayName = ParseExpression("$(id + '(' + TotalCount + ')')", SessionContext),
                                TableRef = "CI#",
                                GroupByField = "CIType",
                                Aggregate = new TreeFetchFieldMapping("TotalCount", ParseExpression("$(COUNT(CIType))", SessionContext)),
                                FetchFields = new List<TreeFetchFieldMapping>
                                {
                                    new TreeFetchFieldMapping("NodeType", "Layout"),
                                    new TreeFetchFieldMapping("BusinessObject", ParseExpression("$('CI#' + CIType)", SessionContext)),
                                    new TreeFetchFieldMapping("LayoutName", ParseExpression("$(if CIType == 'VirtualServer' then 'CI.VirtualServer1' else 'CI.' + CIType)", SessionContext)),
                                    new TreeFetchFieldMapping("ViewName", ParseExpression("$(if CIType == 'Phone' || CIType == 'VirtualServer' then 'ListView' else 'gridView')", SessionContext)),
                                },
                                LazyLoad = true,
                                Children = new List<TreeNode>
                                {
                                    new TreeSelectBOContainer
                                    {
                                        // Records are matched to their group by the
                                        // [OtherObject]Id filter and are not marked LazyLoad;
                                        // CIType is fetched because the Software, Network and
                                        // Events conditions test it.
                                        DisplayName = ParseExpression("$(Name)", SessionContext),
                                        TableRef = "CI#",
                                        FilterExpression = ParseExpression("$(CIType == [OtherObject]Id)", SessionContext),
                                        FetchFields = new List<TreeFetchFieldMapping>
                                        {
                                            new TreeFetchFieldMapping("CIType"),
                                            new TreeFetchFieldMapping("NodeType", "Record")
                                        },
                                        Children = new List<TreeNode>
                                        {
                                            new TreeLiteralContainer
                                            {
                                                // Software and Network apply only to Computer
                                                // records and Events only to Server records. Changes
                                                // and Incidents below have no ShouldApplyContainer,
                                                // so a Computer gets four folders, a Server three,
                                                // and every other type two, including AccessPoint,
                                                // which gets none in GetTreeMeta5.
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Computer')", SessionContext),
                                                DisplayName = ParseExpression("$('Software')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // Installed-application components of the record,
                                                        // linked through the ParentId its Software folder
                                                        // stored.
                                                        DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "BRADALIN_CIComponent#.CIAssociatedBRADALIN_CIComponent",
                                                        FilterExpression = ParseExpression("$(BRADALIN_CIComponentType == 'InstalledApplication')", SessionContext),
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "BRADALIN_CIComponent#"),
                                                            new TreeFetchFieldMapping("FormName", "BRADALIN_CIComponent")
                                                        }
                                                    }
                                                }
                                            },
                                            new TreeLiteralContainer
                                            {
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Computer')", SessionContext),
                                                DisplayName = ParseExpression("$('Network')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // Network adapters use the same relationship key as
                                                        // Software and differ only in the component-type
                                                        // filter.
                                                        DisplayName = ParseExpression("$(DisplayName)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "BRADALIN_CIComponent#.CIAssociatedBRADALIN_CIComponent",
                                                        FilterExpression = ParseExpression("$(BRADALIN_CIComponentType == 'NetworkAdapter')", SessionContext),
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "BRADALIN_CIComponent#"),
                                                            new TreeFetchFieldMapping("FormName", "BRADALIN_CIComponent")
                                                        }
                                                    }
                                                }
                                            },
                                            new TreeLiteralContainer
                                            {
                                                ShouldApplyContainer = ParseExpression("$(CIType == 'Server')", SessionContext),
                                                DisplayName = ParseExpression("$('Events')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // Events are unfiltered and labelled by Description,
                                                        // linked through the folder's ParentId like the
                                                        // other branches.
                                                        DisplayName = ParseExpression("$(Description)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "Bradalin_EVT_Event#.Event",
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "Bradalin_EVT_Event#"),
                                                            new TreeFetchFieldMapping("FormName", "Bradalin_EVT_Event.DefaultForm")
                                                        }
                                                    }
                                                }
                                            },
                                            new TreeLiteralContainer
                                            {
                                                DisplayName = ParseExpression("$('Changes')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // With no condition on its folder, this Change#
                                                        // branch is offered under every CI record regardless
                                                        // of type.
                                                        DisplayName = ParseExpression("$(Subject)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "Change#.",
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "Change#"),
                                                            new TreeFetchFieldMapping("FormName", "Change.Brief.new")
                                                        }
                                                    }
                                                }
                                            },
                                            new TreeLiteralContainer
                                            {
                                                DisplayName = ParseExpression("$('Incidents')", SessionContext),
                                                FetchFields = new List<TreeFetchFieldMapping>
                                                {
                                                    new TreeFetchFieldMapping("ParentId", ParseExpression("$([OtherObject]id)", SessionContext))
                                                },
                                                LazyLoad = true,
                                                Children = new List<TreeNode>
                                                {
                                                    new TreeRelationshipContainer
                                                    {
                                                        // The Incident# branch likewise has no condition on
                                                        // its folder and appears for every record type.
                                                        DisplayName = ParseExpression("$(Subject)", SessionContext),
                                                        TableRef = "CI#",
                                                        RelationshipKey = "Incident#.",
                                                        ParentIdProperty = "ParentId",
                                                        FetchFields = new List<TreeFetchFieldMapping>
                                                        {
                                                            new TreeFetchFieldMapping("NodeType", "Record"),
                                                            new TreeFetchFieldMapping("BusinessObject", "Incident#"),
                                                            new TreeFetchFieldMapping("FormName", "IndcidentHeader")
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Loads the children of one node for the client. The client sends the node id, the node's
        /// field values and the JSON of the container whose children are wanted. The container and
        /// node are rebuilt, and a TreeDataProvider created for this request resolves the children
        /// with a query chosen by container type. Unlike GetTreeMeta, nothing here catches
        /// exceptions, so parse failures and NotImplementedException reach the caller as they are.
        /// </summary>
        public DirectResult GetObjectLayoutTree(String id, Dictionary<string, object> fieldValues, string treeNodeContainerJson)
        {
            // The JSON is always read into the TreeContainer type and then used through
            // ITreeContainer, whichever container kind produced it.
            var tc = (ITreeContainer)JsonObject.JsonToObject(typeof(TreeContainer), treeNodeContainerJson);
            // The fixed root sentinel id becomes null, so the provider sees the tree root as a
            // node without an id; every other id, including an empty one, passes through
            // unchanged.
            var treeNodeId = id == "__Sencha_Root_Id__" ? null : id;
            // A null fieldValues argument is replaced with an empty dictionary, so the node always
            // has a map, possibly empty, of its values.
            var treeNode = new ClientTreeNode
            {
                Id = treeNodeId,
                FieldValues = fieldValues ?? new Dictionary<string, object>()
            };
            // The factory map is keyed by container type. Literal containers always get
            // TreeConstantQuery, and relationship containers are resolved by the lambda below. No
            // other container type has an entry here.
            var tp = new TreeDataProvider(new Dictionary<Type, Func<ITreeNode, ITreeQuery>> 
                                                            {
                                                                { typeof(TreeLiteralContainer), _ => new TreeConstantQuery(_) },
                                                                { typeof(TreeRelationshipContainer), n =>
                                                                {
                                                                    // Takes the first fetch field whose source
                                                                    // expression tree is a literal, whatever that field
                                                                    // is named, and converts that literal node to a
                                                                    // string. For the layout-view containers in the
                                                                    // layout samples, the single fetch field is NodeType
                                                                    // LayoutView, so this yields "LayoutView".
                                                                    var nodeType = ((ITreeContainer)n).FetchFields.Where(f => f.SourceExpression.Tree.Kind == ExpressionMetaData.NodeKind.Literal).Select(f => Convert.ToString((ILiteralNode)f.SourceExpression.Tree)).FirstOrDefault();
                                                                    // A relationship container with no literal fetch
                                                                    // field falls back to the same constant query that
                                                                    // literal containers use.
                                                                    if (nodeType == null)
                                                                        return new TreeConstantQuery(n);
                                                                    
                                                                    // Only LayoutView is mapped; any other literal
                                                                    // string found first throws NotImplementedException
                                                                    // with that string as its message, and nothing here
                                                                    // catches it.
                                                                    switch (nodeType)
                                                                    {
                                                                        case "LayoutView":
                                                                            return new LayoutViewTreeQuery(n);
                                                                        default:
                                                                            throw new NotImplementedException(nodeType);
                                                                    }
                                                                }} });

            // The provider receives the rebuilt node, the container and the current
            // SessionContext, and its result is serialized as the action's response.
            var tree = tp.GetChildNodes(treeNode, tc, SessionContext);
            return Json(tree);
        }

        /// <summary>
        /// Compiles expression text against the session and returns it only when the parse reported
        /// no problems and produced a tree. Every call in this class passes only text and session,
        /// so mainTableRef is null and field checks stay on. Failures raise a plain Exception with
        /// the parser's composed message, which GetTreeMeta turns into a DirectException.
        /// </summary>
        public static ExpressionMetaData ParseExpression(string expressionText, ISessionContext sessionContext, string mainTableRef = null, bool checkFields = true)
        {
            // A new Status is created for every call, so problems recorded by one parse never
            // carry into the next.
            var status = new Status(sessionContext, mainTableRef, null, null, null);
            // doNotCheckOtherFields is set on every call whatever the caller passes; only
            // doNotCheckFields follows the arguments, as the inverse of checkFields, so passing
            // checkFields false turns that check off.
            status.doNotCheckOtherFields = true;
            status.doNotCheckFields = !checkFields;

            // Parser results are judged through status afterwards; the returned expression is not
            // used until both checks below pass.
            var expression = ExpressionParser2.ParseExpression(expressionText, status);

            // Checked before expression.Tree is read, so a failed parse is reported with the
            // parser's own message rather than failing on a possibly unusable expression.
            if (!status.Ok())
                throw new Exception(status.ComposeMessage());

            // Covers a parse that records no problems but yields no tree; returning it would push
            // the failure to whatever later reads Tree.
            if (expression.Tree == null)
                throw new Exception("Status is Ok but expression is null.");

            return expression;
        }
    }
}
