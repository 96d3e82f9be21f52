/*
 * Answers client requests for application metadata (table definitions, forms, rule sets, grids,
 * layouts, workspace data and view toolbars) by reading read-only metadata through
 * DataLayer.Meta.Readonly in the current session context. GetMetadata sends each request to
 * FullfillRequest, which builds the payload for one request type and adds it to a shared
 * MetadataProviderResponse keyed by entity name. The private Get*Dependencies methods walk table
 * relationships, form field paths and layout views to list the further requests a client will
 * need. In greedy mode GetMetadata keeps fulfilling whatever the response reports as outstanding
 * until it reports none.
 */
using DataLayer;
using HEAT.WebUI;
using HEAT.WebUI.Metadata;
using HEAT.WebUI.MetadataRequest;
using JsonReadWrite;
using MetaDataDefinition.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using SaaS.WebUI.ObjectWorkspace;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SaaS.WebUI
{
    /// <summary>
    /// Implementation of the metadata provider interface that provides metadata for this application
    /// e.g. tables, forms, layouts ...
    /// </summary>
    public class MetadataProvider : IMetadataProvider
    {
        /// <summary>
        /// Supplies the session context for every metadata lookup in this class; set once by the
        /// constructor.
        /// </summary>
        private ISimpleSessionService sessionService;

        public MetadataProvider(ISimpleSessionService sessionService)
        {
            this.sessionService = sessionService;
        }

        /// <summary>
        /// Gets the current session context.
        /// </summary>
        protected ISessionContext SessionContext
        {
            get
            {
                if (!sessionService.HasSession)
                    return sessionService.SessionContext;
                else
                    return sessionService.SessionContext;
            }
        }

        /// <summary>
        /// Gets the metadata for the given requests
        /// </summary>
        /// <param name="request">The list of requests</param>
        /// <param name="greedyMode">True specifies that any unfullfilled dependencies should also be loaded</param>
        /// <returns>An instance of IMetadataProviderResponse containing the result</returns>
        public MetadataProviderResponse GetMetadata(List<RequestItem> request, bool greedyMode = false)
        {
            // One response collects results for all requests, so later requests can see what
            // earlier ones already added.
            MetadataProviderResponse response = new MetadataProviderResponse();

            foreach (RequestItem item in request)
            {
                FullfillRequest(item, response);
            }

            if (greedyMode)
            {
                // Each round fulfills the requests the response reports as outstanding, and any of
                // those can add new dependencies, so rounds repeat until the response reports
                // everything fulfilled.
                while (!response.AreDependenciesFullfilled())
                {
                    foreach (RequestItem item in response.GetDependenciesRequests())
                    {
                        FullfillRequest(item, response);
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Determines what metadata will be loaded for the given request
        /// </summary>
        /// <param name="item">The current request item.</param>
        public List<RequestItem> GetDependencies(RequestItem item)
        {
            // Returns what a client should request before showing an entity, without loading
            // anything into a response.
            List<RequestItem> dependentRequests = new List<RequestItem>();

            switch (item.Type)
            {
                // A business object bundle is already self-contained, because FullfillRequest
                // loads its related tables, so the only dependency listed is the request itself.
                case MetadataRequestType.GetBusinessObjectBundle:
                    dependentRequests.Add(item);
                    break;
                // Lists only related tables (derived, base, foreign-key and one-to-one), not the
                // requested table itself.
                case MetadataRequestType.GetTableDefinition:
                    dependentRequests.AddRange(GetBusinessObjectDependencies(item.EntityName));
                    break;
                case MetadataRequestType.GetFormBundle:
                    dependentRequests.AddRange(GetFormDependencies(item.EntityName));
                    break;
                case MetadataRequestType.GetLayout:
                    dependentRequests.AddRange(GetLayoutDependencies(item.EntityName));
                    break;
            }

            // Request types without a case, such as GetGrid or GetRuleForms, yield an empty list.
            return dependentRequests;
        }

        public string GetDefaultSearchId(string layoutName)
        {
            // The default search id belongs to the workspace of the layout's table, so the layout
            // is loaded first only to find its TableRef.
            var layout = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(layoutName, SessionContext);
            return WorkspaceDef.GetWorkspaceData(layout.TableRef, layoutName, SessionContext).DefaultSearchId;
        }

        private void FullfillRequest(RequestItem item, MetadataProviderResponse response)
        {
            // Skipping requests already present prevents duplicate entries and stops the greedy
            // loop and bundle recursion from reloading the same entity.
            if (response.IsRequestFullfilled(item))
                return;

            switch (item.Type)
            {
                case MetadataRequestType.GetTableDefinition:
                    var tableMetadata = DataLayer.Meta.Readonly.Get<ITableMetaData>(item.EntityName, SessionContext);
                    BriefTableMetaData tableResponse = new BriefTableMetaData(SessionContext, tableMetadata);
                    response.AddResponseItem(MetadataType.TableDefinition, item.EntityName, tableResponse);
                    break;
                case MetadataRequestType.GetBusinessObjectBundle:
                    // Stores the table under the same TableDefinition type that a plain table
                    // request uses, so a later GetTableDefinition for this name is seen as already
                    // fulfilled.
                    var tableMeta = DataLayer.Meta.Readonly.Get<ITableMetaData>(item.EntityName, SessionContext);
                    BriefTableMetaData tableOutput = new BriefTableMetaData(SessionContext, tableMeta);
                    response.AddResponseItem(MetadataType.TableDefinition, item.EntityName, tableOutput);

                    // The dependencies returned here are all GetTableDefinition requests, so this
                    // recursion goes only one level deep.
                    foreach (RequestItem dependency in GetBusinessObjectDependencies(item.EntityName))
                    {
                        FullfillRequest(dependency, response);
                    }
                    break;
                case MetadataRequestType.GetRuleForms:
                    var rule = DataLayer.Meta.Readonly.Get<IRuleMetaData>(item.EntityName, SessionContext).FilterDisabled(SessionContext);
                    response.AddResponseItem(MetadataType.Rules, item.EntityName, rule);
                    break;
                case MetadataRequestType.GetFormBundle:
                    var form = DataLayer.Meta.Readonly.Get<IFormMetaData>(item.EntityName, SessionContext);
                    // The form is round-tripped through JSON into a plain dictionary so its keys
                    // can be edited before it is sent.
                    var jsonForm = JsonConvert.SerializeObject(form);
                    var dataForm = (Dictionary<string, object>)JsonObject.JsonToObject(typeof(Dictionary<string, object>), jsonForm);
                    var convertedForm = FormConverter.TransformToTableLayout(form);
                    // The raw "Cells" entry is replaced by a "Layout" entry holding the
                    // table-layout form of the same form, and "Controls" is set back to the form's
                    // own control objects instead of their JSON-parsed copies.
                    dataForm.Remove("Cells");
                    dataForm["Layout"] = convertedForm;
                    dataForm["Controls"] = form.Controls;
                    response.AddResponseItem(MetadataType.FormDefinition, item.EntityName, dataForm);
                    break;
                case MetadataRequestType.GetFormRuleSet:
                    var formRuleForm = DataLayer.Meta.Readonly.Get<IFormMetaData>(item.EntityName, SessionContext);
                    var ruleset = DataLayer.Meta.Get<IRuleOverrideMetaData>(DataLayer.Meta.Readonly,
                        formRuleForm.TableRef, item.EntityName, SessionContext).FilterDisabled(SessionContext);
                    // When no rule override exists for the form, an empty one tied to the form's
                    // table is sent instead, so the client always receives a rule set object.
                    if (ruleset == null)
                        ruleset = new RuleOverrideMetaData() { TableRef = formRuleForm.TableRef };
                    response.AddResponseItem(MetadataType.FormRuleSet, item.EntityName, ruleset);
                    break;
                case MetadataRequestType.GetGrid:
                    var gridview = DataLayer.Meta.Readonly.Get<IGridMetaData>(item.EntityName, SessionContext);
                    response.AddResponseItem(MetadataType.GridDefinition, item.EntityName, gridview);
                    break;
                case MetadataRequestType.GetLayout:
                    var layout = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(item.EntityName, SessionContext);
                    response.AddResponseItem(MetadataType.Layout, item.EntityName, layout);

                    break;
                case MetadataRequestType.GetDependencies:
                    // The key is the nested request serialized without null properties, so the
                    // client can match the answer to the exact request it asked about.
                    var dependecies = GetDependencies(item.FutureRequest);
                    JsonSerializerSettings settingsJSON = new JsonSerializerSettings();
                    settingsJSON.NullValueHandling = NullValueHandling.Ignore;
                    response.AddResponseItem(MetadataType.Dependencies, JsonConvert.SerializeObject(item.FutureRequest, settingsJSON), dependecies);
                    break;
                case MetadataRequestType.GetLayoutWorkspaceData:
                    var layoutworkspace = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(item.EntityName, SessionContext);
                    var workspacedefinition = WorkspaceDef.GetWorkspaceData(layoutworkspace.TableRef, item.EntityName, SessionContext);
                    response.AddResponseItem(MetadataType.WorkspaceDefinition, item.EntityName, new WorkspaceData2(workspacedefinition));
                    break;
                case MetadataRequestType.GetViewToolbarDefinition:
                    // EntityName has the form "layout:view"; for example "MyLayout:Grid" gives
                    // layout "MyLayout" and view "Grid".
                    var parts = item.EntityName.Split(':');
                    var layoutview = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(parts[0], SessionContext);
                    // SingleOrDefault yields null when no view has that name and throws if more
                    // than one does.
                    var layoutView = layoutview.Views.SingleOrDefault(v => v.Name == parts[1]);
                    var layoutToolbarView = WorkspaceDef.GetWorkspaceData(layoutview.TableRef, parts[0], SessionContext);

                    // List views use the grid toolbar stored in the layout's workspace data; every
                    // other view type gets a form toolbar built below.
                    if (layoutView.Type == LayoutViewType.List)
                    {
                        //Some simple processing is required for actions to ensure permissioning is correct once the action has been transferred to the client
                        layoutToolbarView.GridViewData.toolbarDef.PrepareItemsForTransfer();
                        response.AddResponseItem(MetadataType.ViewToolbar, item.EntityName, layoutToolbarView.GridViewData.toolbarDef);
                    }
                    else
                    {
                        // The layout's single list view, or null if it has none, is passed along
                        // with the form view to build the form toolbar.
                        var gridView = layoutview.Views.SingleOrDefault(v => v.Type == LayoutViewType.List);
                        var formView = WorkspaceDef.GetFormToolbarDefinition(layoutView as IFormViewMetaData, gridView as IListViewMetaData, SessionContext);
                        //Some simple processing is required for actions to ensure permissioning is correct once the action has been transferred to the client
                        formView.PrepareItemsForTransfer();
                        response.AddResponseItem(MetadataType.ViewToolbar, item.EntityName, formView);
                    }
                    break;
            }
        }

        /// <summary>
        /// The flags choose which relationship kinds are followed; every result is a
        /// GetTableDefinition request for another table, and the named table itself is not
        /// included.
        /// </summary>
        private IEnumerable<RequestItem> GetBusinessObjectDependencies(string name, bool includeDerived = true, bool includeBase = true,
            bool includeForeignKeys = true, bool include1on1 = true)
        {
            List<RequestItem> dependentRequests = new List<RequestItem>();

            var tableMetaData = DataLayer.Meta.Readonly.Get<ITableMetaData>(name, SessionContext);

            if (includeDerived)
            {
                // Derived types are looked up only for tables that are group members or abstract.
                if (tableMetaData.IsGroupMember() || tableMetaData.ObjectType == ObjectType.Abstract)
                {
                    var derivedTables = tableMetaData.GetDerivedTypes(SessionContext);
                    if (derivedTables != null)
                    {
                        dependentRequests.AddRange(derivedTables.Select(derivedTable => new RequestItem()
                        {
                            EntityName = derivedTable.TableRef,
                            Type = MetadataRequestType.GetTableDefinition
                        }));
                    }
                }

            }

            // Base types are looked up only when the table itself is a derived type.
            if (includeBase && tableMetaData.IsDerivedType())
            {
                var baseTables = tableMetaData.GetBaseTypes(SessionContext);
                if (baseTables != null)
                {
                    dependentRequests.AddRange(baseTables.Select(baseTable => new RequestItem()
                    {
                        EntityName = baseTable.TableRef,
                        Type = MetadataRequestType.GetTableDefinition
                    }));
                }
            }

            if (includeForeignKeys)
            {
                foreach (var key in tableMetaData.Relationships)
                {
                    // Skips relationships whose direction is From with this side's cardinality
                    // One.
                    if (key.Value.Direction != RelationshipDirection.From || key.Value.HereCardinality != RelationshipCardinality.One)
                    {
                        // Skips To-direction relationships whose far side is One, and any
                        // relationship without a foreign key field or whose FKField starts with
                        // "(other)".
                        if ((key.Value.Direction != RelationshipDirection.To || key.Value.ThereCardinality != RelationshipCardinality.One)
                        && (key.Value.ForeignKey != null && key.Value.ForeignKey.FKField != null
                        && !key.Value.ForeignKey.FKField.StartsWith("(other)")))
                        {
                            // The relationship key holds the related table before the first dot;
                            // for "Owner.Employee" this gives "Owner".
                            int index = key.Key.IndexOf('.');
                            string tableRef = key.Key.Substring(0, index);
                            dependentRequests.Add(new RequestItem()
                            {
                                EntityName = tableRef,
                                Type = MetadataRequestType.GetTableDefinition
                            });
                        }
                    }

                }

                // A field with a link also depends on its linked table, so each non-empty
                // LinkTableRef becomes a table request.
                foreach (var field in tableMetaData.Fields)
                {
                    if (field.Value.Link != null && !string.IsNullOrEmpty(field.Value.Link.LinkTableRef))
                    {
                        dependentRequests.Add(new RequestItem()
                        {
                            EntityName = field.Value.Link.LinkTableRef,
                            Type = MetadataRequestType.GetTableDefinition
                        });
                    }
                }
            }

            if (include1on1)
            {
                foreach (var key in tableMetaData.Relationships)
                {
                    // One-to-one relationships with a foreign key field are added here even when
                    // the foreign-key pass is turned off.
                    if (key.Value.HereCardinality == RelationshipCardinality.One &&
                        key.Value.ThereCardinality == RelationshipCardinality.One && key.Value.ForeignKey != null
                        && key.Value.ForeignKey.FKField != null)
                    {
                        dependentRequests.Add(new RequestItem()
                        {
                            EntityName = ExtractTableRef(key.Key),
                            Type = MetadataRequestType.GetTableDefinition
                        });
                    }
                }
            }

            // The same table can be reached through several routes, so repeats are removed with
            // DistinctRequestItemComparer.
            return dependentRequests.Distinct(new DistinctRequestItemComparer());
        }

        /// <summary>
        /// Collects everything needed to render one form: the form bundle, its table with derived
        /// and base types, the table's rules, the form's rule set, and the tables reached through
        /// bracketed field paths in its controls.
        /// </summary>
        private IEnumerable<RequestItem> GetFormDependencies(string name)
        {
            List<RequestItem> dependentRequests = new List<RequestItem>();

            var formMetaData = DataLayer.Meta.Readonly.Get<IFormMetaData>(name, SessionContext);
            var tableMetaData = DataLayer.Meta.Readonly.Get<ITableMetaData>(formMetaData.TableRef, SessionContext);

            dependentRequests.Add(new RequestItem()
            {
                EntityName = name,
                Type = MetadataRequestType.GetFormBundle
            });

            dependentRequests.Add(new RequestItem()
            {
                EntityName = formMetaData.TableRef,
                Type = MetadataRequestType.GetTableDefinition

            });

            // Foreign-key and one-to-one tables are left out here; only tables named in control
            // field paths are followed below.
            dependentRequests.AddRange(
                GetBusinessObjectDependencies(formMetaData.TableRef, true, true, false, false));

            dependentRequests.Add(new RequestItem()
            {
                EntityName = formMetaData.TableRef,
                Type = MetadataRequestType.GetRuleForms
            });

            dependentRequests.Add(new RequestItem()
            {
                EntityName = name,
                Type = MetadataRequestType.GetFormRuleSet
            });


            foreach (var pair in formMetaData.Controls)
            {
                // AllFields fills this set with every field the control refers to, and the set
                // keeps each name once per control.
                var fieldsDependencies = new HashSet<string>();
                pair.Value.AllFields(fieldsDependencies);

                foreach (var fields in fieldsDependencies)
                {
                    // Only names starting with "[" are relationship paths; plain field names
                    // belong to the form's own table, which is already listed.
                    if (fields.StartsWith("["))
                    {
                        List<string> splitedPath = SplitFieldPath(fields).ToList();

                        // levelTable follows the path hop by hop so that a "link:" segment is
                        // resolved against the table reached by the previous hop.
                        ITableMetaData levelTable = tableMetaData;
                        // The last segment is the field name, so only the segments before it are
                        // hops to other tables.
                        for (int levelIndex = 0; levelIndex < splitedPath.Count() - 1; levelIndex++)
                        {
                            string relationship;
                            // A segment without "link:" is a relationship key such as
                            // "Owner.Employee" and gives table "Owner"; a segment with it names a
                            // link field on the current table, whose LinkTableRef gives the next
                            // table.
                            if (splitedPath[levelIndex].IndexOf("link:", StringComparison.Ordinal) == -1)
                            {
                                relationship = ExtractTableRef(splitedPath[levelIndex]);
                            }
                            else
                            {
                                string globalField = splitedPath[levelIndex].Substring("link:".Length);
                                // A link field missing from levelTable's Fields makes the indexer
                                // throw KeyNotFoundException.
                                relationship = levelTable.Fields[globalField].Link.LinkTableRef;
                            }
                            var nestedRequestItem = new RequestItem()
                            {
                                EntityName = relationship,
                                Type = MetadataRequestType.GetTableDefinition
                            };
                            dependentRequests.Add(nestedRequestItem);
                            levelTable = DataLayer.Meta.Readonly.Get<ITableMetaData>(relationship, SessionContext);

                            // Each reached table also brings its derived types, but not base,
                            // foreign-key or one-to-one tables.
                            var childDependents = GetBusinessObjectDependencies(nestedRequestItem.EntityName, true, false, false, false);
                            dependentRequests.AddRange(childDependents);
                        }

                    }
                }
            }

            return dependentRequests.Distinct(new DistinctRequestItemComparer());
        }

        /// <summary>
        /// Accepts either a layout name or "layout:view"; with a view name only that view's toolbar
        /// and forms are listed, otherwise those of every view in the layout.
        /// </summary>
        private IEnumerable<RequestItem> GetLayoutDependencies(string name)
        {
            List<RequestItem> dependentRequests = new List<RequestItem>();

            string layoutName = name;
            string viewName = null;

            // The check is "> 0", so a name that begins with a colon is treated as a layout name
            // with no view.
            if (name.IndexOf(':') > 0)
            {
                var parts = name.Split(':');
                layoutName = parts[0];
                viewName = parts[1];
            }

            var layout = DataLayer.Meta.Readonly.Get<ILayoutMetaData>(layoutName, SessionContext);

            dependentRequests.Add(new RequestItem()
            {
                EntityName = layoutName,
                Type = MetadataRequestType.GetLayout
            });

            //Send the object workspace
            dependentRequests.Add(new RequestItem()
            {
                EntityName = layoutName,
                Type = MetadataRequestType.GetLayoutWorkspaceData
            });

            // A view name that matches no view leaves only the layout, workspace and table
            // requests.
            IEnumerable<IViewMetaData> views = string.IsNullOrEmpty(viewName) ? layout.Views : layout.Views.Where(v => v.Name == viewName);

            foreach (var viewItem in views)
            {
                dependentRequests.Add(new RequestItem()
                {
                    EntityName = string.Format("{0}:{1}", layoutName, viewItem.Name),
                    Type = MetadataRequestType.GetViewToolbarDefinition
                });

                // Only list and form views add form dependencies; other view types contribute just
                // their toolbar request.
                switch (viewItem.Type)
                {
                    case LayoutViewType.List:
                        dependentRequests.AddRange(GetLayoutListViewDependencies(layout, viewItem as IListViewMetaData));
                        break;
                    case LayoutViewType.Form:
                        dependentRequests.AddRange(GetLayoutFormViewDependencies(layout, viewItem as IFormViewMetaData));
                        break;
                }
            }

            //Ensure that the layout's table is in the dependents
            if (!dependentRequests.Any(r => r.Type == MetadataRequestType.GetTableDefinition &&
                r.EntityName == layout.TableRef))
            {
                dependentRequests.Add(new RequestItem()
                {
                    EntityName = layout.TableRef,
                    Type = MetadataRequestType.GetTableDefinition
                });
            }

            // No Distinct pass is applied to this list.
            return dependentRequests;
        }

        /// <summary>
        /// Lists the view's main form and every form named in its child panels' MainForms, each
        /// with its full form dependencies.
        /// </summary>
        private IEnumerable<RequestItem> GetLayoutFormViewDependencies(ILayoutMetaData parentLayout, IFormViewMetaData view)
        {
            List<RequestItem> dependentRequests = new List<RequestItem>();

            dependentRequests.Add(new RequestItem()
            {
                EntityName = view.MainFormName,
                Type = MetadataRequestType.GetFormBundle
            });

            dependentRequests.AddRange(GetFormDependencies(view.MainFormName));

            foreach (var panel in view.ChildPanels)
            {
                // Panels without a MainForms dictionary add nothing.
                if (panel.MainForms != null)
                {
                    foreach (string form in panel.MainForms.Values)
                    {
                        dependentRequests.Add(new RequestItem()
                        {
                            EntityName = form,
                            Type = MetadataRequestType.GetFormBundle
                        });
                        dependentRequests.AddRange(GetFormDependencies(form));
                    }
                }
            }

            return dependentRequests;
        }

        /// <summary>
        /// A list view can name one preview form and also a collection of preview forms; both are
        /// listed with their dependencies when present.
        /// </summary>
        private IEnumerable<RequestItem> GetLayoutListViewDependencies(ILayoutMetaData parentLayout, IListViewMetaData view)
        {
            List<RequestItem> dependentRequests = new List<RequestItem>();

            if (!string.IsNullOrEmpty(view.PreviewFormName))
            {
                dependentRequests.Add(new RequestItem()
                {
                    EntityName = view.PreviewFormName,
                    Type = MetadataRequestType.GetFormBundle
                });
                dependentRequests.AddRange(GetFormDependencies(view.PreviewFormName));
            }
            if (view.PreviewForms != null)
            {
                foreach (var form in view.PreviewForms)
                {
                    dependentRequests.Add(new RequestItem()
                    {
                        EntityName = form.Form,
                        Type = MetadataRequestType.GetFormBundle
                    });
                    dependentRequests.AddRange(GetFormDependencies(form.Form));
                }
            }

            return dependentRequests;
        }

        /// <summary>
        /// Splits a path such as "[A.Rel][B.X]Name" into "A.Rel", "B.X" and "Name": each pass takes
        /// the text between a leading "[" and the first "]", then removes it along with the
        /// brackets.
        /// </summary>
        private IEnumerable<string> SplitFieldPath(string path)
        {
            List<string> splitedPath = new List<string>();

            int indexFirstLevel = path.IndexOf('[');
            int indexSecondLevel = path.IndexOf(']');
            // The loop stops as soon as the remaining path does not begin with "[" or has no
            // closing "]" after it.
            while (indexFirstLevel != -1 && indexFirstLevel == 0 && indexSecondLevel > indexFirstLevel)
            {
                var relationship = path.Substring(1, indexSecondLevel - 1);
                splitedPath.Add(relationship);
                path = path.Remove(0, indexSecondLevel + 1);
                indexFirstLevel = path.IndexOf('[');
                indexSecondLevel = path.IndexOf(']');
            }

            // Whatever remains is always added as the last segment, even when it is empty.
            splitedPath.Add(path);
            return splitedPath;
        }

        private string ExtractTableRef(string relationship)
        {
            //Each relationship is in the form of "TableRef.RelName", we don't need RelName
            int index = relationship.IndexOf('.');
            // A relationship with no dot makes IndexOf return -1 and Substring throw
            // ArgumentOutOfRangeException.
            return relationship.Substring(0, index);
        }
    }
}
