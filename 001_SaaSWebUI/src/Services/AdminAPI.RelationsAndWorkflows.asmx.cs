/*
 * Exposes admin web methods over metadata: relationship and child-object lists, desktop and
 * workspace types, field trees, table subtypes, counters, forms and workflows. Each web method
 * first calls SessionAssert(500), and all except the two field-tree methods also call
 * AdminRightsAssert; most then hand off to a controller with SessionContext. Methods that change
 * metadata also call MetaDataChangeAssert and, except ResetCounter,
 * ChangeLogger.SetTxIdInSessionContext before delegating. The relationship lists join relationship
 * metadata with designer names read from Frs_def_tables. GetDesktopTypes merges XML page profiles
 * with registered workspace definitions, drops disabled entries and sorts the rest.
 */
namespace SaaS.WebUI.Services {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.IO;
	using System.Linq;
	using System.Web;
	using System.Web.Services;
	using System.Web.Script.Services;
	using System.Xml.Linq;
	
    using SaaS.WebUI.AdminUI.Controllers;
    using SaaS.WebUI.IoC;
    using DataLayer;
    using DataLayer.Features;
    using DataLayer.GroupHierarchy;
    using DataLayer.MetadataChangeActions;
    using DataLayer.Modularization;
    using HEAT.WebUI.Workspace;
    using DataLayer.UI;
    using HEAT.WebUI.UISwitch;
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using QuickActions;

	public partial class AdminAPI : AdminUiWebService {

		/// <summary>
		/// Builds a TableRef-to-DesignerName map from Frs_def_tables, then turns every relationship
		/// of the given table into a label built from the relationship's designer name and the
		/// target table's designer name.
		/// </summary>
		[WebMethod(Description="Return list of forms for object", EnableSession=false)]
		public IEnumerable GetRelationships(string tableRef) {
            SessionAssert(500);
            AdminRightsAssert();
            var forms = new Dictionary<string, string>();
            using (var conn = new Connection(SessionContext)) {
                var q = new Query(null);
                q.AddTable(new Query.Table("Frs_def_tables"));
                q.AddFields("TableRef", "DesignerName");
                q.Connection = conn;
                foreach (var row in q) {
                    // Dictionary.Add throws ArgumentException if two rows share a TableRef, so the
                    // whole call fails in that case.
                    forms.Add((string)row.tf["TableRef"], (string)row.tf["DesignerName"]);
                }
            }

		    var objectDef = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            var ret = new List<object>();
            // Relationships are ordered by their own designer name; each key is then used to look
            // the definition up again in the unsorted Relationships map.
            foreach (var relKey in objectDef.Relationships.OrderBy(x => x.Value.DesignerName).ToDictionary(pair => pair.Key, pair => pair.Value).Keys) {
                var def = objectDef.Relationships[relKey];
                // The target table key is everything before the last dot of the relationship key:
                // "A.B.C" gives "A.B", and a key with no dot is used whole.
                string tableRefKey = (relKey.LastIndexOf(".") > -1) ? relKey.Substring(0, relKey.LastIndexOf(".")) : relKey;
                var designerName = tableRefKey;
                // Falls back to the raw table key as the display name when Frs_def_tables has no
                // row for it.
                if (forms.ContainsKey(tableRefKey)) {
                    designerName = forms[tableRefKey];
                }

                string subDesignerName;
                // Only the far-side cardinality picks the wording: a relationship "Owner" to a
                // table named "Employee" reads "Owner (to Employee)", or "Owner (to many
                // Employee)" when ThereCardinality is ManyToMany.
                if (def.ThereCardinality == RelationshipCardinality.ManyToMany) {
                    subDesignerName = def.DesignerName + " (to many " + designerName + ")";
                } else {
                    subDesignerName = def.DesignerName + " (to " + designerName + ")";
                }

                // The anonymous object is serialized by property name, so the last property
                // reaches the client as "tableRefKey".
                var item = new { TableRef = relKey, DesignerName = subDesignerName, ThereCardinality = def.ThereCardinality, tableRefKey };

                ret.Add(item);
            }
            return ret;
		}

		/// <summary>
		/// Same lookup and ordering as GetRelationships, but keeps only relationships that are
		/// ManyToMany on both sides, so every label uses the "to many" form.
		/// </summary>
		[WebMethod(Description="Return list of many to many relationships for object", EnableSession= false)]
		public IEnumerable GetRelationshipsManyToMany(string tableRef) {
			SessionAssert(500);
			AdminRightsAssert();

            var forms = new Dictionary<string, string>();
            using (var conn = new Connection(SessionContext)) {
                var q = new Query(null);
                q.AddTable(new Query.Table("Frs_def_tables"));
                q.AddFields("TableRef", "DesignerName");
                q.Connection = conn;
                foreach (var row in q) {
                    forms.Add((string)row.tf["TableRef"], (string)row.tf["DesignerName"]);
                }
            }

            var objectDef = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            var ret = new List<object>();
            foreach (var relKey in objectDef.Relationships.OrderBy(x => x.Value.DesignerName).ToDictionary(pair => pair.Key, pair => pair.Value).Keys) {
                var def = objectDef.Relationships[relKey];
                // Both HereCardinality and ThereCardinality must be ManyToMany; a relationship
                // that is many-to-many on one side only is skipped.
                if (def.HereCardinality == RelationshipCardinality.ManyToMany
                    && def.ThereCardinality == RelationshipCardinality.ManyToMany) {

                    string tableRefKey = (relKey.LastIndexOf(".") > -1) ? relKey.Substring(0, relKey.LastIndexOf(".")) : relKey;
                    var designerName = tableRefKey;
                    if (forms.ContainsKey(tableRefKey)) {
                        designerName = forms[tableRefKey];
                    }

                    string subDesignerName = def.DesignerName + " (to many " + designerName + ")";

                    var item = new { TableRef = relKey, DesignerName = subDesignerName, ThereCardinality = def.ThereCardinality, tableRefKey };

                    ret.Add(item);
                }
            }
            return ret;
		}
		
		/// <summary>
		/// Returns one two-element array per Rel2 key, holding the key twice, in the key order of
		/// the Rel2 map.
		/// </summary>
		[WebMethod(Description = "", EnableSession=false)]
		public List<string[]> GetRel2(string tableRef) {
			SessionAssert(500);
			AdminRightsAssert();

            var forms = new Dictionary<string, string>();

			var objectDef = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
			var ret = new List<string[]>();
			foreach (var relKey in objectDef.Rel2.Keys) {
				var def = objectDef.Rel2[relKey];
// ReSharper disable once UseObjectOrCollectionInitializer
				var item = new[] { relKey, relKey };
                ret.Add(item);
            }
			return ret;
		}

        /// <summary>
        /// Lists the parent table's relationships whose key begins with the target table reference,
        /// each paired with the target's designer name.
        /// </summary>
        [WebMethod]
        public List<RelationshipBrief> GetRelatedRelationships(string parentTableRef, string targetTableRef) {
            SessionAssert(500);
            AdminRightsAssert();

            var ret = new List<RelationshipBrief>();
            // A null, empty or whitespace target gives an empty list before any metadata is
            // loaded.
            if (string.IsNullOrWhiteSpace(targetTableRef)) {
                return ret;
            }
            // A target without '#' has every dot replaced, so "A.B" becomes "A#B"; a target
            // already holding '#' is used as given.
            if (!targetTableRef.Contains("#")) {
                targetTableRef = targetTableRef.Replace(".", "#");
            }
            var parent = Meta.Readonly.Get<ITableMetaData>(parentTableRef, SessionContext);
            // The target metadata supplies only tableDesignerName for each result.
            var target = Meta.Readonly.Get<ITableMetaData>(targetTableRef, SessionContext);

            foreach (var relKey in parent.Relationships) {
                if (relKey.Key.StartsWith(targetTableRef)) {
                    // isRel2 is always false here because only Relationships, not Rel2, is
                    // scanned.
                    ret.Add(new RelationshipBrief {
                        relName = relKey.Key, 
                        relDesignerName = relKey.Value.DesignerName, 
                        relDisplayName = relKey.Value.DisplayName,
                        tableRef = targetTableRef, 
                        tableDesignerName = target.DesignerName,
                        cardinality = relKey.Value.ThereCardinality.ToString(),
                        isRel2 = false
                    });
                }
            }

            return ret;
        }
        
		/// <summary>
		/// GetChildObjects and GetChildObjects4Rollup differ only in the boolean passed to the
		/// shared GetChildObjects overload: true here, false for the rollup variant.
		/// </summary>
		[WebMethod(Description = "Return list of child objects for object", EnableSession = false)]
		public List<string[]> GetChildObjects(string tableRef) {
			SessionAssert(500);
			AdminRightsAssert();
			return GetChildObjects(tableRef, true, SessionContext);
		}

        [WebMethod]
        public List<RelationshipBrief> GetChildObjectsForFormViewRelationshipsEditor(string tableRef) {
            SessionAssert(500);
            AdminRightsAssert();
            return FormDesignerController.GetChildObjectsForFormViewRelationshipsEditor(tableRef, SessionContext);
        }

		[WebMethod(Description = "Return list of child objects for object without Itself", EnableSession = false)]
		public List<string[]> GetChildObjects4Rollup(string tableRef) {
			SessionAssert(500);
			AdminRightsAssert();
			return GetChildObjects(tableRef, false, SessionContext);
		}

		/// <summary>
		/// Appends an [Id, Title, Configuration] array to ret for each PageProfile element that has
		/// an Id attribute and a TabWorkspace attribute equal to "true", ignoring case.
		/// </summary>
		private static void ProcessProfiles(IEnumerable<XElement> l, ICollection<string[]> ret ) {
			// Add the <PageProfile> itself
			foreach (
				var itm in
					l
			) {

				var id = itm.Attribute("Id");
				if (id == null) continue;
				var ens = itm.Attribute("TabWorkspace");
				// ToLower makes "True" and "TRUE" pass; a missing TabWorkspace attribute skips the
				// profile.
				if (ens == null || ens.Value.ToLower() != "true") continue;
				string title;
				var idv = id.Value;
				// The id variable is reused to hold the Title attribute once the Id value is saved
				// in idv; with no Title, the Id doubles as the title.
				id = itm.Attribute("Title");
				title = id != null ? id.Value : idv;
				var confE = itm.Element("Configuration");
				if (confE != null) {
					var jsonConfiguration = confE.Value;
					ret.Add(new[] { idv, title, jsonConfiguration });
				} else {
					// A profile without a Configuration element still gets a third element, an
					// empty string, so every array has three entries.
					ret.Add(new[] { idv, title, "" });
				}
			}
		}

		[WebMethod(Description = "Return list of registred UIs", EnableSession=false)]
		public List<UISwitchDefinition> GetUIs() {
			SessionAssert(500);
			AdminRightsAssert();
			// Returns the list held by ApplicationConnector.Instance as it is, not a copy built
			// here.
			return ApplicationConnector.Instance.UISwitchDefinitions;
		}

		/// <summary>
		/// Gathers desktop types from the main profile XML, its included profile files and the
		/// registered workspace definitions, then removes disabled ones and sorts by Id.
		/// </summary>
		[WebMethod(Description = "Return desktop types", EnableSession=false)]
		public List<string[]> GetDesktopTypes() {
			SessionAssert(500);
			AdminRightsAssert();
			var ret = new List<string[]>();

			// Add default file
			var mapPath = HttpContext.Current.Server.MapPath("~/Data/PageProfileList.xml");
			var doc = XDocument.Load(mapPath);
			// XDocument.Load throws on a missing or malformed main file; a document with no root
			// is reported as an ApplicationException.
			if (doc.Root == null) throw new ApplicationException("Incorrect profile list");
			ProcessProfiles(doc.Root.Elements("PageProfile"), ret);
			
			foreach (var itm in doc.Root.Elements("Include")) {
				var attribute = itm.Attribute("Profile");
				if (attribute == null) continue;
				mapPath = HttpContext.Current.Server.MapPath(attribute.Value);
				// An Include whose file does not exist is skipped, but an existing file with no
				// root throws.
				if (!File.Exists(mapPath)) continue;
				var subdoc = XDocument.Load(mapPath);
				if (subdoc.Root == null) throw new ApplicationException("Incorrect profile list");
				ProcessProfiles(subdoc.Root.Elements("PageProfile"), ret);
			}
			
			foreach (var workspace in ApplicationConnector.Instance.WorkspaceDefinitions) {
				// Workspace definitions use the same [Id, Name, JSON configuration] layout as page
				// profiles, so the filtering below treats both alike.
				ret.Add(new[] { workspace.Id, workspace.Name, workspace.JSONConfiguration });
			}

			var disabledWorkspaces = ModuleMetaDataFilter.Instance.GetDisabledWorkspace(this.SessionContext).ToList();
			var disabledDashboards = ModuleMetaDataFilter.Instance.GetDisabledDashboards(this.SessionContext).ToList();
			var toDelete = new List<string[]>();
			// state starts at 3, and 3 is the value that removes the DashboardV2Workspace entry
			// below, so a missing DashboardV2Workspace flag behaves like a flag with that state.
			int state = 3;
			// The feature list is fetched once to test for the flag and again to read its State
			// cast to int; FirstOrDefault takes the first match.
			if (FeatureFactory.Instance.NewService(this.SessionContext).AllFeatures().Where(flag => flag.Key == "DashboardV2Workspace").Any()) {
				state = FeatureFactory.Instance.NewService(this.SessionContext).AllFeatures().Where(flag => flag.Key == "DashboardV2Workspace").Select(m => (int)m.State).FirstOrDefault();
			}

			// Removals are collected in toDelete because removing from ret inside this foreach
			// would make the enumerator throw InvalidOperationException.
			foreach (var workspace in ret) {
				if (workspace[0].Equals("ObjectWorkspace")) {
					// ObjectWorkspace is never removed, even if it appears in a disabled list.
					continue;
				}

				if (workspace[0].Equals("DashboardV2Workspace")) {
					if (state == 3) {
						toDelete.Add(workspace);
					}
				}

				// An entry is dropped when either its Id or its title matches a disabled workspace
				// or dashboard name, ignoring case; matching several rules adds the same array to
				// toDelete more than once.
				if (disabledWorkspaces.Any(s => s.Equals(workspace[0], StringComparison.InvariantCultureIgnoreCase))) {
					toDelete.Add(workspace);
				}

				if (disabledWorkspaces.Any(s => s.Equals(workspace[1], StringComparison.InvariantCultureIgnoreCase))) {
					toDelete.Add(workspace);
				}

				if (disabledDashboards.Any(s => s.Equals(workspace[0], StringComparison.InvariantCultureIgnoreCase))) {
					toDelete.Add(workspace);
				}

				if (disabledDashboards.Any(s => s.Equals(workspace[1], StringComparison.InvariantCultureIgnoreCase))) {
					toDelete.Add(workspace);
				}
			}

			foreach (var remove in toDelete) {
				// List.Remove matches these arrays by reference, so a repeated entry in toDelete
				// just returns false once the array is already gone.
				ret.Remove(remove);
			}

			// Sorts by Id with string.CompareTo, a culture-sensitive comparison.
			ret.Sort(delegate(string[] x, string[] y) { return x[0].CompareTo(y[0]); });
			return ret;
		}

		/// <param name="tableRef">Primary table</param>
		/// <param name="srtFilterName">srtFilterName without saasqry</param>
		[WebMethod]
		public FieldsTreeData GetFieldsTreeData(string tableRef, string srtFilterName) {
			// Needs only a valid session; unlike the other methods here there is no admin-rights
			// check.
			SessionAssert(500);
			return DesignerController.GetFieldsTreeData(tableRef, srtFilterName, SessionContext);
		}

		/// <summary>
		/// Loads a field tree for each requested table with the same srtFilterName, and copies each
		/// request's TableDesignator onto its result so the caller can match results to requests.
		/// </summary>
		[WebMethod]
		public List<FieldsTreeData> GetFieldsTreeDataList(List<FieldsTreeDef> fieldsTreeDefs, string srtFilterName) {
			SessionAssert(500);
			var ret = new List<FieldsTreeData>();
			foreach (var fieldsTreeDef in fieldsTreeDefs) {
				var fieldTreeData = DesignerController.GetFieldsTreeData(fieldsTreeDef.TableRef, srtFilterName, SessionContext);
				fieldTreeData.TableDesignator = fieldsTreeDef.TableDesignator;
				ret.Add(fieldTreeData);
			}
			return ret;
		}

		[WebMethod(Description="Gets table subtypes", EnableSession= false)]
		public IEnumerable GetTableSubtypes(string baseType) {
			SessionAssert(500);
			AdminRightsAssert();
			// A blank base type returns an empty list rather than an error.
			if (string.IsNullOrWhiteSpace(baseType)) {
				return new ArrayList();
			}
			string tabl = baseType;
			// A '#' is appended when missing, so "Incident" is looked up as "Incident#".
			if (tabl.IndexOf("#") == -1) {
				tabl = tabl + "#";
			}
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(tabl, SessionContext);
			if (tableMeta == null) {
				// The message is passed through S._S with the looked-up reference, including the
				// appended '#'.
				throw new Exception(S._S("TableRef {0} was not found.", tabl));
			}
			// The base table is always the first entry, followed by its subtypes.
			var ret = new ArrayList {
					new { TableRef = tableMeta.TableRef, DisplayName = tableMeta.DisplayName, DesignerName = tableMeta.DesignerName }
			};
			// Subtypes are searched with the original baseType, not the '#'-suffixed form used for
			// the base lookup.
			ret.AddRange(MetadataUtils.FindTableSubtypes(baseType, SessionContext).Select(t => new { t.TableRef, t.DisplayName, t.DesignerName }).ToList());
			return ret;
		}


		[WebMethod(Description="Return business object", EnableSession= false)]
		public DDLResult GetObjectEx(string strRef) {
			SessionAssert(500);
			AdminRightsAssert();
			// A new, empty DDLResult is passed in to be filled, together with the flag true.
			return BusinessObjectCtrl.GetObjectDefinition(this.SessionContext, strRef, new DDLResult(), true);
		}

        [WebMethod(Description = "Return validation list", EnableSession = false)]
        public BusinessObject getvalidationlist(string strRef) {
            SessionAssert(500);
            AdminRightsAssert();
            // Only these four columns of the Frs_def_validation_lists record are read for the
            // given reference.
            string[] columns = { "RecId", "Name", "Definition", "LastModDateTime" };
            var ret = this.getbusobject("Frs_def_validation_lists", strRef, columns);
            return ret;
        }

		[WebMethod(Description = "Return counter", EnableSession = false)]
		public object getcounter(string strRef) {
			SessionAssert(500);
			AdminRightsAssert();

            return CounterController.GetCounter(this.SessionContext, strRef);
        }

        [WebMethod(Description="")]
        public bool IsCounterNameUnique(string name) {
            SessionAssert(500);
            AdminRightsAssert();
            return CounterController.IsNameUnique(this.SessionContext, name);
        }

        [WebMethod(Description = "")]
        public ICounterMetaData InsertCounter(CounterMetaData def) {
            SessionAssert(500);
            AdminRightsAssert();
            // MetaDataChangeAssert runs before the transaction id is set, so a refused change
            // leaves the session context untouched.
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            // The transaction id is already in the session context when the controller is called.
            return CounterController.InsertCounterDefinition(this.SessionContext, def);
        }

        [WebMethod(Description = "")]
        public ICounterMetaData UpdateCounter(CounterMetaData def) {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            return CounterController.UpdateCounterDefinition(this.SessionContext, def);
        }

        [WebMethod(Description = "")]
        public void ResetCounter(string name) {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();
            // Unlike insert and update, ResetCounter sets no transaction id before calling the
            // controller.
            CounterController.ResetCounter(this.SessionContext, name);
        }

		[WebMethod(Description="Return form", EnableSession= false)]
        public FormDesignerData getform(string strRef) {
		    SessionAssert(500);
			AdminRightsAssert();
		    var ret = AdminUIController.GetFormDesignerData(strRef, this.SessionContext);
            return ret;
		}


        /// <summary>
        /// Gets the child objects using the designer name.
        /// This is for BO ops
        /// </summary>
        /// <param name="tableRef">Base objecttableref</param>
        /// <returns>TableRef, TableRef + designer name, Rel designer name, cardinality</returns>
        [WebMethod(Description = "Return related BO Objects", EnableSession = false)]
        public IEnumerable<object[]> getRelatedBOObjects(string tableRef) {
            SessionAssert(500);
            AdminRightsAssert();
            // Passes false as the second argument to QuickActionsController.GetChildObjects.
            return QuickActionsController.GetChildObjects(tableRef, false, this.SessionContext);
        }

        [WebMethod(Description = "Return object fields", EnableSession = false)]
        public List<Array> getObjectFields(string strRef) {
            SessionAssert(500);
            AdminRightsAssert();
            var ret = AdminUIController.GetObjectFields(strRef, this.SessionContext);
            return ret;
        }

  		[WebMethod(Description="Create workflow definition", EnableSession= false)]
        public updateWorkflowdefResponse createWorkflowDefinition(string wfDefRecId, string wfTypeRecId, DateTime lastModified) {
            SessionAssert(500);
			AdminRightsAssert();
			// The metadata-change check is given the supported-component entry for Workflows.
			MetaDataChangeAssert(CentralConfig.Contract.MetaDataReadOnlyExclusion
			                                 .supportedComponents[CentralConfig.Contract.MetaReadOnlyExclusionComponentKey.Workflows]);
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            var ret = WorkflowController.createWorkflowDefinition(wfDefRecId, wfTypeRecId, lastModified, this.SessionContext);
			return ret;
		}

    	[WebMethod(Description="Create workflow", EnableSession= false)]
        public updateWorkflowdefResponse createWorkflowType(string workflowName, string workflowDisplayName, string workflowDescription, string objectType) {
            SessionAssert(500);
            AdminRightsAssert();
			// Workflow type creation checks against the WorkflowDefinitions component entry, not
			// Workflows as createWorkflowDefinition and updateWorkflowType do.
			MetaDataChangeAssert(CentralConfig.Contract.MetaDataReadOnlyExclusion
			                                 .supportedComponents[CentralConfig.Contract.MetaReadOnlyExclusionComponentKey.WorkflowDefinitions]);
			ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            // The literal false is passed as the fifth argument of
            // WorkflowController.createWorkflowType.
            var ret = WorkflowController.createWorkflowType(workflowName, workflowDisplayName, workflowDescription, objectType, false, this.SessionContext);
			return ret;
		}

        [WebMethod(Description = "Update workflow", EnableSession = false)]
        public updateWorkflowdefResponse updateWorkflowType(string wfTypeRecId, string workflowName, string workflowDisplayName, string workflowDescription) {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert(CentralConfig.Contract.MetaDataReadOnlyExclusion
                                             .supportedComponents[CentralConfig.Contract.MetaReadOnlyExclusionComponentKey.Workflows]);
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            var ret = WorkflowController.updateWorkflowType(wfTypeRecId, workflowName, workflowDisplayName, workflowDescription, this.SessionContext);
            return ret;
        }

        [WebMethod(Description="Return workflow", EnableSession= false)]
        public List<WorkflowBrief> getworkflow(string strRef) {
            SessionAssert(500);
			AdminRightsAssert();
            var ret = WorkflowController.getworkflow(strRef, this.SessionContext);
            return ret;
		}

        /// <summary>
        /// Obiten workflow objects for a specific runboo
        /// </summary>
        /// <param name="objectType">runbook name</param>
        /// <returns>list of instance Rec ids</returns>
        [WebMethod(Description = "Return workflow object", EnableSession = false)]
        public List<string[]> getObjectWorkflows(string objectType) {
            SessionAssert(500);
            AdminRightsAssert();
            var ret = WorkflowController.getObjectWorkflows(objectType, this.SessionContext);
            return ret;
        }

		[WebMethod(EnableSession = false)]
		public object GetAllWorkflows() {
			SessionAssert(500);
			AdminRightsAssert();
			var ret = WorkflowController.GetAllWorkflows(this.SessionContext);
			return ret;
		}
		/// <summary>
        /// Returns the runbook paramaters with the specified ID
        /// </summary>
		[WebMethod (EnableSession = false)]
		public object GetRunBookParameters(string RunbookID) {
			SessionAssert(500);
			AdminRightsAssert();
			var ret = WorkflowController.GetRunBookParameters(RunbookID, this.SessionContext);
			return ret;
		}

        [WebMethod(Description="get workflow definition", EnableSession= false)]
        public WorkflowBrief getWorkflowDefinition(string wfDefRecId, string wfTypeRecId) {
            SessionAssert(500);
            AdminRightsAssert();
            var ret = WorkflowController.getWorkflowDefinition(wfDefRecId, wfTypeRecId, this.SessionContext);
            return ret;
        }

        [WebMethod(Description = "deletes workflow type and versions", EnableSession = false)]
        public updateWorkflowdefResponse deleteWorkFlow(string wfTypeRecId, bool deleteAction) {
            SessionAssert(500);
            AdminRightsAssert();
            // The delete methods call MetaDataChangeAssert with no component entry, unlike the
            // create and update workflow methods.
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            var ret = WorkflowController.deleteWorkFlow(wfTypeRecId, deleteAction, this.SessionContext);
            return ret;
        }

        [WebMethod(Description = "deletes workflow version", EnableSession = false)]
        public updateWorkflowdefResponse deleteWorkFlowVersion(string wfDefRecId, string wfTypeRecId, DateTime lastModified) {
            SessionAssert(500);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(this.SessionContext);
            // lastModified goes to the controller unchanged, along with both record ids.
            var ret = WorkflowController.deleteWorkFlowVersion(wfDefRecId, wfTypeRecId, lastModified, this.SessionContext);
            return ret;
        }
		
	}
}
