/*
 * Serves mobile clients over a web service: it builds workspace, list, form and field-rule
 * metadata from the read-only metadata store, returns object data for workspaces and link-field
 * pickers, runs quick actions, saves and deletes objects, and handles error reports, logout and
 * push registration. Each public operation first resolves a SessionContext, from the session
 * cookie or, for logout and push registration, from a token, and a failed lookup becomes an HTTP
 * fault with a custom status code. Metadata flows from FillWorkspacesMeta through
 * CreateWorkspaceMetaData, CreateViewsForLayout, CreateListMetadata and CreateFormViewMetadata
 * into a shared MobileMetadataCollector. The collector caches grids and forms by name and carries
 * a last-sync date that decides whether an item is rebuilt or skipped. Save requests are
 * normalised (link fields, validation-list values, dates, currency) in a fixed order before being
 * turned into save items for the batch save.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Services;
using DataLayer;
using Newtonsoft.Json;
using ServiceManager.Logging;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using MetaDataDefinition.Revisions.R1;
using System.Collections.Generic;

using SaaS.WebUI.External;
using SaaS.WebUI.Management;
using SaaS.Mobile.Model.Metadata;

using SaaS.Shared;
using SaaS.WebUI.ServiceAPI.Mobile;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Text;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Activation;
using SaaS.WebUI.Action;
using SaaS.WebUI.CSM;
using ServiceManager.AppServer.Contract;
using SaaS.WebUI.ServiceAPI.WebDisplay;
using SaaS.Mobile.Model.Models;
using SaaS.Mobile.Model.ServiceProxies;
using System.Net;
using BusinessObject = SaaS.Mobile.Model.Models.BusinessObject;

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// Контейнер методoв, которые используются для передачи данных на внешние приложения
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(IncludeExceptionDetailInFaults = true)]
    public partial class ViewData : IViewData
	{
		internal const int MaxValidationListRecordCount = 700;
		public const int InternalServerVersion = 1;

		/// <summary>
		/// Custom HTTP status codes sent to mobile clients: 551 when there is no session cookie,
		/// the token cannot be parsed, or validation reports not logged in, session object not
		/// found, invalid session or expired; 552 for any other session validation failure.
		/// </summary>
		private const int SessionExpiredStatusCode = 551;
		private const int SessionRejectedStatusCode = 552;

		// LogAccess instance providing access to logging back-end.
		private static readonly LogAccess _logger = new LogAccess();

		/// <summary>
		/// DO NOT CALL this method directly !!! 
		/// This method is invoked by server-side implementation of invoking QuickAction stubs for mobile devices.
		/// </summary>
		public MobileWorkspacesSharedMetadata GetWorkspaces(string roleName)
		{
			// Resolved outside the try block, so a missing or rejected session reaches the client
			// as a fault without going through LogServiceException.
			SessionContext context = ValidateCookieAndGetContext();
			try
			{
				// A collector whose last sync date is DateTime.MinValue treats every role, layout,
				// table, grid and form as modified, so the complete metadata set is built; the
				// default-search map that FillWorkspacesMeta returns is not needed here and is
				// dropped.
				MobileMetadataCollector globalCollector = new MobileMetadataCollector(DateTime.MinValue);
				FillWorkspacesMeta(globalCollector, roleName, context);
				return globalCollector.WorkspacesMeta;
			}
			catch (System.Threading.ThreadAbortException)
			{
				// Thread aborts are rethrown before the general handler, so they are never logged
				// as service failures.
				throw;
			}
			catch (Exception ex)
			{
				// Failures are logged with the session and then rethrown, so the client still
				// receives the fault.
				MobileUtils.LogServiceException(ex, context);
				throw;
			}
		}

		/// <summary>
		/// Adds one entry per mobile workspace of the role to the collector and returns a map from
		/// workspace name to its default search name. Modification dates of the role, layout and
		/// table are compared with the collector's last sync date to decide how much is rebuilt.
		/// Each workspace is built in a copy of the collector, then merged back through
		/// UpdateMetadataItems and AddWorkspace. A misconfigured workspace (missing grid or form)
		/// is logged and skipped, while any other exception stops the whole call.
		/// </summary>
		private static Dictionary<string, string> FillWorkspacesMeta(MobileMetadataCollector globalCollector, string roleName, SessionContext sessionContext)
		{
			var workspacesDefaultSearches = new Dictionary<string, string>();

			// An unknown role name ends the call with an ArgumentException, which the public
			// callers log and rethrow.
			var roleMeta = Meta.Readonly.Get<IRoleWindowOptions>(roleName, sessionContext);
			if (roleMeta == null)
			{
				throw new ArgumentException("Invalid role '" + roleName + "' specified.");
			}

			DateTime lastRoleModified = roleMeta.LastModified;
			DateTime lastSyncDate = globalCollector.LastSyncDate;
			// Only the local comparison date is reset, not the collector's own LastSyncDate; e.g.
			// role modified at tick 500 and last sync at tick 400 makes lastSyncDate MinValue, so
			// every workspace below is rebuilt in full.
			if (lastRoleModified > lastSyncDate)
			{
				lastSyncDate = DateTime.MinValue;
			}
			
			// Starts the collector's modified date from the role; each workspace copy later writes
			// its own value back, and the final value is stamped on all workspaces at the end.
			globalCollector.LastMetaDataModifiedDate = lastRoleModified;

			if (roleMeta.MobileWorkspaces != null)
			{
				foreach (IWorkspaceConfig workspaceConfig in roleMeta.MobileWorkspaces)
				{
					// The workspace configuration is JSON that deserialises into ObjectWorkspace,
					// which supplies the layout name, object ref, default search id and the
					// allow-create flag.
					ObjectWorkspace workspace = JsonReadWrite.JsonSerializer.Instance.Deserialize<ObjectWorkspace>(workspaceConfig.jsonConfig);
					var layout = Meta.Readonly.Get<ILayoutMetaData>(workspace.layout, sessionContext);
					// A workspace whose layout does not resolve is skipped without logging and
					// gets no entry in the returned map.
					if (layout != null)
					{
						DateTime lastSync = lastSyncDate;
						var table = Meta.Readonly.Get<ITableMetaData>(layout.TableRef, sessionContext);
						// The later of the table and layout dates is used; e.g. table at 700 and
						// layout at 650 gives 700, and if that is after the sync date this
						// workspace alone is rebuilt from MinValue.
						var lastLayoutTableModified = (table.LastModified > layout.LastModified) ? table.LastModified : layout.LastModified;
						if (lastLayoutTableModified > lastSyncDate)
						{
							lastSync = DateTime.MinValue;
						}
						// The copy carries this workspace's own sync date, so an unchanged
						// workspace is built incrementally while a changed one is built in full,
						// without changing the date used for the other workspaces.
						MobileMetadataCollector newGlobalCollector = globalCollector.CreateCopy(lastSync);
						try
						{
							newGlobalCollector.LastMetaDataModifiedDate = lastLayoutTableModified;
							WorkspaceMetadata workspaceMetaData = CreateWorkspaceMetaData(layout, workspaceConfig, workspace, newGlobalCollector, sessionContext);

							// A default search id that no longer resolves to a search definition
							// is replaced by null, so later data requests run without a default
							// search instead of failing on it.
							string defaultSearchName = workspace.defaultSearchId;
							if (!string.IsNullOrEmpty(defaultSearchName) && HEAT.ObjectMatching.Controllers.SearchController.GetSearchDefinitionWithConditions(defaultSearchName, sessionContext, null) == null)
							{
								defaultSearchName = null;
							}
							// Keyed by the tab title, because WorkspaceMetadata.Name is the tab
							// title; two workspaces with the same title leave only the last search
							// in the map.
							workspacesDefaultSearches[workspaceMetaData.Name] = defaultSearchName;

							// When UpdateMetadataItems returns false, the workspace is still
							// added, but with no grid name and no form metadata.
							if (!WorkspaceSharedMetadataUtils.UpdateMetadataItems(globalCollector.WorkspacesMeta, newGlobalCollector.WorkspacesMeta))
							{
								workspaceMetaData.GridName = null;
								workspaceMetaData.FormUIMetadata = null;
							}

							globalCollector.AddWorkspace(workspaceMetaData);
							// Update modified date
							globalCollector.LastMetaDataModifiedDate = newGlobalCollector.LastMetaDataModifiedDate;
						}
						catch (MobileMetaDataNotFoundException ex)
						{
							// Only MobileMetaDataNotFoundException is caught here: the workspace
							// is logged with its tab title and left out, and the loop goes on with
							// the next one.
							MobileUtils.LogError($"Misconfigured workspace: {workspaceConfig.tabTitle}", ex, sessionContext);
						}
					}
				}
			}

			// Every workspace in the collector, including ones added before this call, gets the
			// same final modified date as its LastSyncDate.
			foreach (WorkspaceMetadata workspace in globalCollector.WorkspacesMeta.Workspaces)
			{
				workspace.LastSyncDate = globalCollector.LastMetaDataModifiedDate; 
			}
			
			return workspacesDefaultSearches;
		}

		/// <summary>
		/// Creates one workspace entry from the configuration and its layout, then builds list
		/// metadata for the link-field grids that AddControlsToForm recorded in the collector while
		/// the form was being built. That is why the link-grid pass must run after
		/// CreateViewsForLayout: LinkGrids is empty before the form has been processed.
		/// </summary>
		private static WorkspaceMetadata CreateWorkspaceMetaData(ILayoutMetaData layout, IWorkspaceConfig workspaceConfig, ObjectWorkspace workspace, MobileMetadataCollector metaCollector, SessionContext session)
		{
			string recipientObjectRef = workspace.objectRef;
			WorkspaceMetadata ws = new WorkspaceMetadata
			{
				Name = workspaceConfig.tabTitle,
				LayoutName = workspace.layout,
				Title = workspaceConfig.tabTitle,
				TableRef = CleanTableRef(recipientObjectRef),
				IsVisible = workspaceConfig.tabVisible,
				AllowCreateNewObject = workspace.allowCreateNew
			};

			// Checks the raw object ref, not the cleaned TableRef shown to the client.
			ws.FullTextSearchEnabled = IsFullTextSearchEnabled(recipientObjectRef, session);

			FormUIMetadata formViewMetadata;
			string listMetadataName;
			List<KeyValuePair<string, IGridMetaData>> linkFieldGrids = new List<KeyValuePair<string, IGridMetaData>>();
			CreateViewsForLayout(layout, session, metaCollector, out formViewMetadata, out listMetadataName);
			ws.FormUIMetadata = formViewMetadata;
			ws.GridName = listMetadataName;

			// Only link grids modified after the sync date are rebuilt; the collector's modified
			// date is moved to each such grid's date before it is built.
			if (metaCollector.LinkGrids.Count > 0)
			{
				foreach (KeyValuePair<string, IGridMetaData> linkGridData in metaCollector.LinkGrids)
				{
					var grid = linkGridData.Value;
					if (grid.LastModified > metaCollector.LastSyncDate)
					{
						metaCollector.LastMetaDataModifiedDate = grid.LastModified;
						// CreateListMetadata may return a grid already cached in the collector, or
						// null when the grid is unchanged; in both of these cases the title field
						// may be left as it is.
						ListUIMetadata newGrid = CreateListMetadata(grid.Name, session, metaCollector);
						string fullFieldRef = linkGridData.Key;
						string tableRef = null;
						// The key is the link field ref recorded by AddControlsToForm; parsing
						// removes any related-table specifier, so the bare field name can be
						// matched against the template's field list.
						RelatedTableSpecifier.TryParseIdentifier(ref fullFieldRef, out tableRef);
						if (newGrid is TemplatedListMetadata templatedListMetadata)
						{
							if (templatedListMetadata.Fields.Contains(fullFieldRef))
							{
								templatedListMetadata.TitleField = fullFieldRef;
							}
						}
					}
				}
				// Cleared after processing, so the same link grids are not built again by a later
				// pass over this collector.
				metaCollector.LinkGrids.Clear();
			}

			return ws;
		}

		/// <summary>
		/// Returns true if the table has a full-text index with at least one field, or any
		/// relationship flagged for full-text indexing, or, for a member of a table group, if the
		/// group table qualifies through the same test applied recursively. The table ref must
		/// resolve, since its metadata is used without a null check.
		/// </summary>
		internal static bool IsFullTextSearchEnabled(string tableRef, SessionContext sessionContext)
		{
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
			bool result = tableMeta.FullTextSearchIndex != null && tableMeta.FullTextSearchIndex.Fields.Count > 0;
			if (!result && tableMeta.Relationships != null)
			{
				foreach (var kvp in tableMeta.Relationships)
				{
					if (kvp.Value.FullTextSearchIndex)
					{
						result = true;
						break;
					}
				}
			}
			if (!result && tableMeta.IsGroupMember())
			{
				result = IsFullTextSearchEnabled(tableMeta.GetGroupTableRef(), sessionContext);
			}
			return result;
		}

		/// <summary>
		/// Removes one trailing '#' and turns every other '#' into '.'; e.g. "A#B#" becomes "A#B"
		/// and then "A.B". The ref must be non-empty, because Substring is called at index Length -
		/// 1.
		/// </summary>
		private static string CleanTableRef(string tableRef)
		{
			if (tableRef.Substring(tableRef.Length - 1, 1) == "#")
			{
				tableRef = tableRef.Substring(0, tableRef.Length - 1);
			}
			tableRef = tableRef.Replace('#', '.');
			return tableRef;
		}

		/// <summary>
		/// DO NOT CALL this method directly !!! 
		/// This method is invoked by server-side implementation of invoking stubs for mobile devices.
		/// </summary>
		private static void CreateViewsForLayout(ILayoutMetaData layout, SessionContext sessionContext, MobileMetadataCollector metaCollector, out FormUIMetadata formMetadata, out string listMetadataName)
		{
			formMetadata = null;
			listMetadataName = null;
			// First throws InvalidOperationException when the layout has no list view named as its
			// default view, or no view named as that list's edit form; this is not
			// MobileMetaDataNotFoundException, so FillWorkspacesMeta does not catch it and the
			// whole request fails.
			IListViewMetaData listView = (IListViewMetaData)layout.Views.First(v => v.Type == LayoutViewType.List && v.Name == layout.DefaultViewName);
			IFormViewMetaData formViewMetaData = (IFormViewMetaData)layout.Views.First(v => v.Name == listView.EditObjectFormViewName);
			
			// The form is built before the list, so link grids from its controls are already in
			// the collector when CreateWorkspaceMetaData processes them.
			formMetadata = CreateFormViewMetadata(sessionContext, formViewMetaData, metaCollector);

			// Only the grid name is returned; the built list itself stays in the collector, which
			// is where GetWorkspaceData later looks it up.
			listMetadataName = listView.GridName;
			CreateListMetadata(listMetadataName, sessionContext, metaCollector);
		}

		/// <summary>
		/// DO NOT CALL this method directly !!! 
		/// This method is invoked by server-side implementation of invoking stubs for mobile devices.
		/// </summary>
		private static ListUIMetadata CreateListMetadata(string gridName, SessionContext sessionContext, MobileMetadataCollector metaCollector)
		{
			// Builds the mobile list description for a grid and caches it in the collector. The
			// cache is checked before the modification date, so a grid already built in this
			// request is returned whatever its date.
			ListUIMetadata existingGrid = metaCollector.GetGrid(gridName);
			if (existingGrid != null)
			{
				return existingGrid;
			}
			// A grid name that does not resolve raises MobileMetaDataNotFoundException, which
			// callers treat as a misconfiguration rather than a fatal error.
			var gridMetaEntity = Meta.Readonly.Get<IGridMetaData>(gridName, sessionContext);
			if (gridMetaEntity == null)
			{
				throw new MobileMetaDataNotFoundException("Grid", gridName);
			}
			else
			{
				// A grid that has not changed since the client's last sync is not sent; e.g. sync
				// at tick 1000 and grid modified at tick 900 returns null and adds nothing to the
				// collector.
				if (gridMetaEntity.LastModified <= metaCollector.LastSyncDate)
				{
					return null;
				}
				metaCollector.LastMetaDataModifiedDate = gridMetaEntity.LastModified;
			}

			ListUIMetadata lst = null;
			List<MobilePromptData> filterFields = null;
			List<MobileSortedField> sortFields = null;
			if (gridMetaEntity == null)
			{
				throw new MobileMetaDataNotFoundException("Grid", gridName);
			}
			metaCollector.LastMetaDataModifiedDate = gridMetaEntity.LastModified;

			IGridMetaData grid = gridMetaEntity;
			// A template name selects the templated list type; otherwise the list shows an
			// identifier, a title and up to three additional fields.
			if (!string.IsNullOrEmpty(grid.TemplateName))
			{
				lst = new TemplatedListMetadata();
			}
			else
			{
				lst = new AdditionalFieldsListMetadata();
			}
			lst.Name = grid.Name;
			// The grid needs at least one column: column 0 is the identifier field and column 1,
			// when present, the title field.
			lst.IdentifierField = grid.Columns[0].FieldRef;
			if (grid.Columns.Count > 1)
			{
				lst.TitleField = grid.Columns[1].FieldRef;
			}
			lst.GroupByField = grid.DefaultGroupByName;

			// Each default sort field becomes a mobile sort field whose IsActive flag comes from
			// the field's Default flag; an empty DefaultSortFields still produces an empty,
			// non-null list, so Options are set below.
			if (grid.DefaultSortFields != null)
			{
				sortFields = new List<MobileSortedField>();
				foreach (ISortField sortField in grid.DefaultSortFields)
				{
					sortFields.Add(new MobileSortedField
					{
						FieldRef = sortField.Field.FieldRef,
						DisplayName = sortField.Field.DisplayName,
						Direction = sortField.Direction,
						IsActive = sortField.Default
					});
				}
			}

			// Templated lists send every column ref, in column order, for the template to use.
			if (!string.IsNullOrEmpty(grid.TemplateName))
			{
				var templateList = (TemplatedListMetadata)lst;
				templateList.TemplateName = grid.TemplateName;
				templateList.Fields = new List<string>();
				foreach (IGridColumnMetaData fld in grid.Columns)
				{
					templateList.Fields.Add(fld.FieldRef);
				}

				// Filter prompts are resolved against the grid's own table unless a filter field
				// ref carries a related-table specifier.
				if (grid.FilterFields != null)
				{
					var tableMeta = Meta.Readonly.Get<ITableMetaData>(grid.TableRef, sessionContext);

					filterFields = new List<MobilePromptData>(grid.FilterFields.Count);
					foreach (var displayField in grid.FilterFields)
					{
						var tableMeta1 = tableMeta;
						var fieldRef = displayField.FieldRef;
						string recordRef = null;
						// When the ref names a related table, the record ref is cut at its last
						// '.' to get that table; e.g. record ref "A.B" gives table "A", and the
						// prompt is built for the bare field of that table.
						if (RelatedTableSpecifier.TryParseIdentifier(ref fieldRef, out recordRef))
						{
							var relatedsTableRef = recordRef.Substring(0, recordRef.LastIndexOf('.'));
							tableMeta1 = Meta.Readonly.Get<ITableMetaData>(relatedsTableRef, sessionContext);
						}
						var filter = QuickActionMetadataUtils.CreatePromptDataForFilter(fieldRef, recordRef, tableMeta1, sessionContext, metaCollector);
						// The prompt label is replaced by the grid's display name for the filter
						// field.
						filter.Control.Label = displayField.DisplayName;
						filterFields.Add(filter);
					}
				}
			}
			else
			{
				// Scans columns from index 2 up to, but not including, Count - 2, skips empty refs
				// and stops once three refs are collected; e.g. 8 columns examine indices 2 to 5,
				// 5 columns examine only index 2, and 4 or fewer columns give no additional
				// fields.
				List<string> tmpAdditionalFields = new List<string>();
				for (int iAddField = 2; iAddField < grid.Columns.Count - 2; iAddField++)
				{
					var fieldRef = grid.Columns[iAddField].FieldRef;
					if (!string.IsNullOrEmpty(fieldRef))
					{
						tmpAdditionalFields.Add(fieldRef);
					}
					if (tmpAdditionalFields.Count >= 3)
					{
						break;
					}
				}

				((AdditionalFieldsListMetadata)lst).AdditionalFieldRefs = new List<string>(tmpAdditionalFields.ToArray());
			}

			// Options are set when either list exists, so a templated grid with sort fields but no
			// filters gets Options with a null Filter.
			if (filterFields != null || sortFields != null)
			{
				lst.Options = new WorkspaceOptions
				{
					Filter = filterFields,
					SortFields = sortFields
				};
			}

			// The list is cached only once it is complete, so later calls in this request return
			// this instance.
			metaCollector.AddGrid(lst);
			return lst;
		}
		/// <summary>
		/// DO NOT CALL this method directly !!! 
		/// This method is invoked by server-side implementation of invoking stubs for mobile devices.
		/// </summary>
		private static FormUIMetadata CreateFormViewMetadata(SessionContext session, IFormViewMetaData formViewMetaData, MobileMetadataCollector metaCollector)
		{
			// Builds the form-view wrapper with the main form name and the tabs for child panels
			// on other tables. The main mobile form itself is built into the collector by
			// GetMobileFormMetaData, and child panels on the same table with forms are merged into
			// that form, each after a separator.
			FormUIMetadata mobileFormViewMetadata = new FormUIMetadata();
			mobileFormViewMetadata.MainFormName = formViewMetaData.MainFormName;
			mobileFormViewMetadata.Tabs = new List<FormTabMetaData>();

			// A main form that does not resolve raises MobileMetaDataNotFoundException; the
			// exception names the form view, not the missing form.
			var formMeta = Meta.Readonly.Get<IFormMetaData>(formViewMetaData.MainFormName, session);
			if (formMeta == null)
			{
				throw new MobileMetaDataNotFoundException("Form", formViewMetaData.Name);
			}

			var tableMeta = Meta.Readonly.Get<ITableMetaData>(formViewMetaData.TableRef, session);
			DateTime maxModified = formMeta.LastModified;
			foreach (IFormViewChildPanelMetaData childPanel in formViewMetaData.ChildPanels)
			{
				if (childPanel.TableRef == formMeta.TableRef && childPanel.MainForms != null && childPanel.MainForms.Count > 0)
				{
					string formName = childPanel.MainForms.First().Value;
					var childFormMetadata = Meta.Readonly.Get<IFormMetaData>(formName, session);
					if (childFormMetadata.LastModified > maxModified)
					{
						maxModified = childFormMetadata.LastModified;
					}
				}
			}

			// Null when the main form has not changed since the client's last sync; the same-table
			// panels below then add nothing.
			MobileFormMetaData mobileFormMetaData = GetMobileFormMetaData(formMeta, session, metaCollector);
			var formMeaningfulControls = GetFormMeaningfulControls(formMeta);
			foreach (IFormViewChildPanelMetaData childPanel in formViewMetaData.ChildPanels)
			{
				// A panel counts as part of the main form when it is on the same table and lists
				// at least one form.
				if (childPanel.TableRef == formMeta.TableRef && childPanel.MainForms != null && childPanel.MainForms.Count > 0) // Form Panel
				{
					if (mobileFormMetaData != null)
					{
						// The panel's first listed form is used; its controls follow a separator
						// labelled with the panel's display name.
						string formName = childPanel.MainForms.First().Value;
						var formEntity = Meta.Readonly.Get<IFormMetaData>(formName, session);
						mobileFormMetaData.Controls.Add(new FormControlMetadata
						{
							ControlType = ControlType.Separator,
							Label = childPanel.DisplayName
						});
						
						List<ActionMetaData> childFormQuickActions = new List<ActionMetaData>();
						// addTitle is false, so controls in the child form's top cells are added
						// as ordinary controls instead of replacing the main form's identifier and
						// title fields.
						AddControlsToForm(formEntity, mobileFormMetaData, childFormQuickActions, false, session, metaCollector);
						foreach (var c in GetFormMeaningfulControls(formEntity))
						{
							formMeaningfulControls.Add(c);
						}
						// Quick actions from the child form's buttons are appended after those of
						// the main form.
						mobileFormMetaData.QuickActions.AddRange(childFormQuickActions);
					}
				}
				else if (!string.IsNullOrEmpty(childPanel.TableRef))
				{
					FormTabMetaData tabMetaData = new FormTabMetaData();
					tabMetaData.IsTab = childPanel.IsTab;
					tabMetaData.Relationship = MobileUtils.GetRelationName(childPanel.TableRef, childPanel.RelationshipTag);
					// Creation is allowed only when the panel's first toolbar command is New.
					tabMetaData.AllowCreateNewObject = childPanel.Toolbar != null && childPanel.Toolbar.Count > 0 && childPanel.Toolbar[0].Command == ObjectToolbarCommand.New;

					string relatedTable = childPanel.TableRef;
					string relationName = null;
					// A table ref with a related-table specifier describes a single related
					// record, so the tab allows one record and no creation, overriding the toolbar
					// check.
					if (RelatedTableSpecifier.TryParseIdentifier(ref relatedTable, out relationName))
					{
						tabMetaData.AllowCreateNewObject = false;
						tabMetaData.AllowOnlyOneRecord = true;
					}
					else
					{
						// Otherwise the relationship from the form's table decides: a ZeroOrOne
						// cardinality on the far side limits the tab to one record.
						var childFormTableMeta = Meta.Readonly.Get<ITableMetaData>(childPanel.TableRef, session);
						var relMeta = tableMeta.FindRelationship(session, childFormTableMeta, childPanel.RelationshipTag);
						if (relMeta != null)
						{
							tabMetaData.AllowOnlyOneRecord = (relMeta.ThereCardinality == RelationshipCardinality.ZeroOrOne);
						}
						else
						{
							// A missing relationship is only logged; the tab is still added with
							// AllowOnlyOneRecord left at its default.
							MobileUtils.LogError($"Can't find relationship '{childFormTableMeta.TableRef}.{childPanel.RelationshipTag} in the {tableMeta.TableRef}", session);
						}
					}

					tabMetaData.DisplayName = childPanel.DisplayName;

					// Both helpers report missing metadata through their out flags instead of
					// throwing, so one broken tab does not cancel the form.
					bool hasGrid;
					var gridName = GetChildGridMetaData(childPanel, session, metaCollector, out hasGrid);
					bool hasForm;
					string formName = GetChildFormMetaData(childPanel, session, metaCollector, out hasForm);
					// A tab with neither a grid nor a form is left out; a grid or form that merely
					// was unchanged since the last sync still counts as present.
					if (hasForm || hasGrid)
					{
						tabMetaData.FormName = formName;
						tabMetaData.GridName = gridName;
						mobileFormViewMetadata.Tabs.Add(tabMetaData);
					}
				}
			}
			return mobileFormViewMetadata;
		}

		/// <summary>
		/// Collects the controls placed in every cell whose vertical alignment is not "top", each
		/// control once thanks to the HashSet, and maps their names to control metadata. Each cell
		/// must be a FormCellMetaData and each name must exist in the form's Controls, or the cast
		/// or the indexer throws.
		/// </summary>
		private static List<IFormControlMetaData> GetFormMeaningfulControls(IFormMetaData formMetaData)
		{
			// Adding only the meaningful controls for each mobile form viewer
			HashSet<string> allControlUsedFields = new HashSet<string>();
			foreach (IFormCellMetaData cell in formMetaData.Cells)
			{
				var formCell = (FormCellMetaData)cell;
				// Top cells hold the identifier and title fields, which AddControlsToForm turns
				// into the form header, so their controls take no part in rule collection.
				if (formCell.CellVAlign != "top") // title area
				{
					foreach (var name in formCell.ControlNames)
					{
						allControlUsedFields.Add(name);
					}
				}
			}

			// The order follows HashSet enumeration, not cell order.
			return allControlUsedFields.Select(c => formMetaData.Controls[c]).ToList();
		}

		/// <summary>
		/// Builds the panel's grid through CreateListMetadata and reports it as present whenever
		/// that call does not throw, even if it returned null because the grid was unchanged. A
		/// grid that cannot be found is logged as info and gives null with hasGrid false.
		/// </summary>
		private static string GetChildGridMetaData(
			IFormViewChildPanelMetaData childPanel, SessionContext session, MobileMetadataCollector metaCollector, out bool hasGrid)
		{
			hasGrid = false;
			string gridName = childPanel.GridName;
			if (!string.IsNullOrEmpty(gridName))
			{
				try
				{
					// The result is not needed here; the call only makes sure the grid is cached
					// in the collector.
					CreateListMetadata(gridName, session, metaCollector);
					hasGrid = true;
					return gridName;
				}
				catch (MobileMetaDataNotFoundException)
				{
					MobileUtils.LogInfo(string.Format("{0}: List '{1}' is not found.", session.ApplicationID(), gridName), session);
				}
			}
			return null;
		}

		/// <summary>
		/// Picks the panel's form keyed by its table ref, or otherwise its first form, and builds
		/// it into the collector; it returns the form's name and sets hasForm when the build does
		/// not throw.
		/// </summary>
		private static string GetChildFormMetaData(
			IFormViewChildPanelMetaData childPanel, SessionContext session, MobileMetadataCollector metaCollector, out bool hasForm)
		{
			hasForm = false;
			if (childPanel.MainForms != null && childPanel.MainForms.Count > 0) // Form Panel
			{
				string formName;
				if (!childPanel.MainForms.TryGetValue(childPanel.TableRef, out formName))
				{
					formName = childPanel.MainForms.First().Value;
				}

				// Looked up outside the try block; a null result still ends in the catch, because
				// GetMobileFormMetaData raises MobileMetaDataNotFoundException for a null form.
				var formEntity = Meta.Readonly.Get<IFormMetaData>(formName, session);
				try
				{
					GetMobileFormMetaData(formEntity, session, metaCollector);
					hasForm = true;
					return formEntity.Name;
				}
				catch (MobileMetaDataNotFoundException)
				{
					MobileUtils.LogInfo(string.Format("{0}: Form '{1}' is not found.", session.ApplicationID(), formName), session);
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the mobile form view metadata of the first form view in the child panel's layout, if there is one.
		/// </summary>
		/// <param name="childPanel">Metadata for a child form control</param>
		private static FormUIMetadata GetChildFormViewMetaData(FormViewChildPanelMetaData childPanel, SessionContext sessionContext, 
			MobileMetadataCollector metaCollector, out bool hasFormView)
		{
			// Works only when the panel names a layout that resolves and has a form view; the
			// first form view found is built recursively through CreateFormViewMetadata with the
			// same collector.
			hasFormView = false;
			if (!string.IsNullOrEmpty(childPanel.LayoutName))
			{
				var layout = Meta.Readonly.Get<ILayoutMetaData>(childPanel.LayoutName, sessionContext);
				if (layout != null)
				{
					var formViewMetaData = (IFormViewMetaData)layout.Views.FirstOrDefault(v => v.Type == LayoutViewType.Form);
					if (formViewMetaData != null)
					{
						hasFormView = true;
						return CreateFormViewMetadata(sessionContext, formViewMetaData, metaCollector);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Returns MobileFormMetaData object containing description for controls (names, types, titles...)
		/// to be used on a form for a mobile device.
		/// </summary>
		/// <returns>MobileFormMetaData object containing description for controls (names, types, titles...) to be used on a form for a mobile device.</returns>
		private static MobileFormMetaData GetMobileFormMetaData(IFormMetaData formMetaEntity, SessionContext sessionContext, MobileMetadataCollector metaCollector)
		{
			// Builds the mobile form, with its controls, quick actions and their prompts, field
			// rules and validated fields, and caches it in the collector. Unlike
			// CreateListMetadata, the date check runs before the cache lookup, so an unchanged
			// form returns null even when it is cached.
			if (formMetaEntity == null)
			{
				throw new MobileMetaDataNotFoundException("Form", "null form");
			}
			// Equal dates count as unchanged; e.g. sync at tick 1000 and form modified at tick
			// 1000 returns null.
			if (formMetaEntity.LastModified <= metaCollector.LastSyncDate)
			{
				return null;
			}

			IFormMetaData formMeta = formMetaEntity;
			var mobileForm = metaCollector.GetForm(formMeta.Name);
			if (mobileForm != null)
			{
				return mobileForm;
			}
			// Moves the collector's modified date to this form's date before building it.
			metaCollector.LastMetaDataModifiedDate = formMetaEntity.LastModified;

			MobileFormMetaData mobileFormMeta = new MobileFormMetaData();
			mobileFormMeta.Name = formMeta.Name;
			mobileFormMeta.Controls = new List<FormControlMetadata>();
			mobileFormMeta.QuickActions = new List<ActionMetaData>();
			// Controls and quick actions are built first; the form's own QuickActions list is
			// passed, so buttons add their actions straight to it.
			AddControlsToForm(formMeta, mobileFormMeta, mobileFormMeta.QuickActions, true, sessionContext, metaCollector);
			List<IFormControlMetaData> formMeaningfulControls = GetFormMeaningfulControls(formMeta);
			List<string> validationListsWithConstantCondition = new List<string>();
			List<string> validationListsWithDynamicCondition = new List<string>();
			// Rules are collected only for non-header controls; the two out lists split the
			// validated fields by whether their list condition depends on other form fields.
			mobileFormMeta.FieldDependencies = GetFieldDependencies(formMeta.TableRef, formMeaningfulControls, sessionContext,
				out validationListsWithConstantCondition, out validationListsWithDynamicCondition);
			// Each quick action gets its prompts resolved against the form's table and converted
			// to mobile prompt data, replacing any PromptData it had.
			foreach (ActionMetaData actionMeta in mobileFormMeta.QuickActions)
			{
				List<PromptData> promptList = QuickActionMetadataUtils.GetQuickActionPrompts(actionMeta.ActionId, formMeta.TableRef, sessionContext);
				List<MobilePromptData> mobilePromptList = new List<MobilePromptData>();
				foreach (var item in promptList)
				{
					mobilePromptList.Add(QuickActionMetadataUtils.CreatePromptData(item, sessionContext, metaCollector));
				}

				actionMeta.PromptData = mobilePromptList;
			}
			string tableRef = formMeta.TableRef;
			// Lists with constant conditions are resolved now against a blank object with the id
			// "(newsrv)", since GetValidationListDataInternal creates that model when no master
			// values are passed.
			mobileFormMeta.ValidatedFields = GetValidationListDataInternal(tableRef, "(newsrv)", null, validationListsWithConstantCondition,
				sessionContext, metaCollector);
			// Lists whose condition depends on other fields are added through
			// GetValidationListDefinitionData, with one cache dictionary shared by the whole loop.
			Dictionary<string, KeyValuePair<string, bool>> cache = new Dictionary<string, KeyValuePair<string, bool>>();
			foreach (string validationListName in validationListsWithDynamicCondition)
			{
				MobileValidatedField validatedField = ValidationListUtils.GetValidationListDefinitionData(tableRef, validationListName, cache, false, sessionContext, metaCollector);
				mobileFormMeta.ValidatedFields.Add(validatedField);
			}

			// The form is cached only after it is complete.
			metaCollector.AddForm(mobileFormMeta);
			return mobileFormMeta;
		}

		/// <summary>
		/// Collects the visibility, validation list, read-only, required and calculated field rules for the given form controls.
		/// </summary>
		/// <param name="formControls">List of form controls</param>
		private static List<MobileFieldRule> GetFieldDependencies(string tableRef, List<IFormControlMetaData> formControls, 
			SessionContext sessionContext, out List<string> validationListsWithConstantCondition, 
			out List<string> validationListsWithDynamicCondition)
		{
			// Rules come out in a fixed order: validation-list and visibility dependencies first,
			// then read-only, required and calculated rules.
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
			List<MobileFieldRule> dependencies = GetValidationListDependencies(tableMeta, formControls, sessionContext, out validationListsWithConstantCondition, out validationListsWithDynamicCondition);

			HashSet<string> controlReferencedFields = new HashSet<string>();

			// AllFields adds every field ref the control uses into the shared set, so each field
			// appears once however many controls refer to it.
			foreach (IFormControlMetaData control in formControls)
			{
				control.AllFields(controlReferencedFields);
			}

			var controlsWithLinkFields = new List<KeyValuePair<string, string>>();
			foreach (var fieldRef in controlReferencedFields)
			{
				string linkFieldName;
				if (MobileUtils.TryConvertLinkFieldRef(fieldRef, tableMeta, out linkFieldName, sessionContext))
				{
					controlsWithLinkFields.Add(new KeyValuePair<string, string>(fieldRef, linkFieldName));
				}
			}

			// Refs that map to a link-field name are replaced by that name; the swap happens after
			// the scan because a HashSet cannot be changed while it is enumerated.
			foreach (KeyValuePair<string, string> linkFieldToUpdate in controlsWithLinkFields)
			{
				controlReferencedFields.Remove(linkFieldToUpdate.Key);
				controlReferencedFields.Add(linkFieldToUpdate.Value);
			}

			// The rule set is looked up by the table ref itself.
			var allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, sessionContext);
			var roFieldRules = GetReadOnlyRules(allRules, controlReferencedFields, tableMeta, formControls, sessionContext);
			dependencies.AddRange(roFieldRules);
			var requiredRules = GetRequiredRules(allRules, controlReferencedFields, sessionContext);
			dependencies.AddRange(requiredRules);
			var calcRules = GetCalculatedRules(allRules, controlReferencedFields, tableMeta, sessionContext);
			dependencies.AddRange(calcRules);
			return dependencies;
		}

		/// <summary>
		/// Scans the form controls once. Each data control whose field has a validated-field entry
		/// on the table is recorded once, and each control with a visibility expression adds a
		/// visibility dependency. The validated fields are then split into constant-condition and
		/// dynamic-condition lists, and the dynamic ones also produce a dependency on the fields
		/// they refer to.
		/// </summary>
		private static List<MobileFieldRule> GetValidationListDependencies(ITableMetaData tableMeta, List<IFormControlMetaData> formControls,
			SessionContext sessionContext, out List<string> validationListsWithConstantCondition, 
			out List<string> validationListsWithDynamicCondition)
		{
			List<MobileFieldRule> dependencies = new List<MobileFieldRule>();
			validationListsWithConstantCondition = new List<string>();
			validationListsWithDynamicCondition = new List<string>();
			List<KeyValuePair<string, IValidatedFieldMetaData>> validatedFields = new List<KeyValuePair<string, IValidatedFieldMetaData>>();
			foreach (IFormControlMetaData control in formControls)
			{
				FormDataControlMetaData dataControlMeta = control as FormDataControlMetaData;
				if (dataControlMeta != null)
				{
					IValidatedFieldMetaData validatedMetaData;
					if (tableMeta.ValidatedFields != null
						&& tableMeta.ValidatedFields.TryGetValue(dataControlMeta.FieldRef, out validatedMetaData))
					{
						// Find returns a default pair with a null Key when nothing matches, which
						// is how the code tells that the field was not recorded yet.
						if (validatedFields.Find(kvp => kvp.Key == dataControlMeta.FieldRef).Key == null)
						{
							validatedFields.Add(new KeyValuePair<string, IValidatedFieldMetaData>(dataControlMeta.FieldRef, validatedMetaData));
						}
					}
				}
				if (control.VisibleExpression != null)
				{
					string visibilityName = control.Name;
					if (control.Category == FormControlCategory.CommandButton) // visibility depends on quick action existance
					{
						FormCommandButtonControlMetaData buttonControlMeta = (FormCommandButtonControlMetaData)control;
						if (!string.IsNullOrEmpty(buttonControlMeta.ButtonAction.CommandData))
						{
							// The button's command data is JSON; only a QuickActionId entry
							// changes the dependency name from the control name to the action id.
							var commandData = JsonReadWrite.JsonObject.JsonToDictionary(buttonControlMeta.ButtonAction.CommandData);
							object qId;
							if (commandData.TryGetValue("QuickActionId", out qId))
							{
								// A null action id gives an empty dependency name.
								visibilityName = qId?.ToString() ?? "";
							}
						}
					}
					dependencies.Add(new ControlVisibilityDependency(visibilityName, control.VisibleExpression));
				}
			}

			foreach (KeyValuePair<string, IValidatedFieldMetaData> validatedFieldKvp in validatedFields)
			{
				string listName = validatedFieldKvp.Key;
				var validatedField = validatedFieldKvp.Value;
				// The condition's field refs come from the validated field itself, or else from
				// the condition of its converted field-validation table.
				IEnumerable<string> referencedFields = validatedField.Condition?.FieldRefs;
				if (referencedFields == null)
				{
					var fieldValidation = validatedField.ValidatedFieldMetaData2FieldValidationTable(sessionContext);
					if (fieldValidation.Condition != null)
					{
						referencedFields = fieldValidation.Condition.FieldRefs;
					}
				}
				// Refs that start with "(other)" do not make a condition dynamic; e.g. refs
				// "(other)X" and "Y" make it dynamic with a dependency on "Y" only, while refs
				// made up only of "(other)" entries, or no refs at all, count as constant.
				bool isConstantCondition = referencedFields == null;
				if (!isConstantCondition)
				{
					isConstantCondition = true;
					List<string> relevantReferencedFields = new List<string>();
					foreach (string referencedField in referencedFields)
					{
						if (!referencedField.StartsWith("(other)"))
						{
							relevantReferencedFields.Add(referencedField);
							isConstantCondition = false;
						}
					}
					if (relevantReferencedFields.Count > 0)
					{
						dependencies.Add(new ValidationListDependency(validatedFieldKvp.Key, relevantReferencedFields));
					}
				}

				// The names stored are field refs, the keys of the table's validated fields, so
				// the later lookups use the field ref as the list name.
				if (isConstantCondition)
				{
					validationListsWithConstantCondition.Add(listName);
				}
				else
				{
					if (!validationListsWithDynamicCondition.Contains(listName))
					{
						validationListsWithDynamicCondition.Add(listName);
					}
				}
			}

			return dependencies;
		}

		/// <summary>
		/// Produces three kinds of read-only rules for fields used on the form: one expression rule
		/// per enabled read-only expression, one constant rule listing fields that are read-only
		/// regardless of data, and a final-state rule when the rule set defines one.
		/// </summary>
		private static List<MobileFieldRule> GetReadOnlyRules(IRuleMetaData allRules, HashSet<string> controlReferencedFields, ITableMetaData tableMeta,
			List<IFormControlMetaData> formControls, SessionContext sessionContext)
		{
			List<MobileFieldRule> dependencies = new List<MobileFieldRule>();

			if (allRules.ReadOnlyExpressions != null)
			{
				foreach (var roExpression in allRules.ReadOnlyExpressions)
				{
					// An expression is skipped only when ReadOnlyDisabled holds its field with the
					// value true; a missing dictionary or a missing key leaves it enabled.
					if (allRules.ReadOnlyDisabled == null
						|| !allRules.ReadOnlyDisabled.ContainsKey(roExpression.Key)
						|| !allRules.ReadOnlyDisabled[roExpression.Key])
					{
						string fieldRef = roExpression.Key;
						if (controlReferencedFields.Contains(fieldRef))
						{
							IExpressionMetaData expression = roExpression.Value;
							dependencies.Add(new ReadOnlyFieldDependency(roExpression.Key, expression));
						}
					}

				}
			}

			// Fields the user has no Modify right on become constant read-only; refs with a
			// related-table specifier are checked against that table, and plain refs against the
			// rule set's table.
			List<string> read_onlyReferencedFields = new List<string>();
			foreach (string fieldRef in controlReferencedFields)
			{
				string fieldRecordRef = fieldRef;
				string tableRef = null;
				if (!RelatedTableSpecifier.TryParseIdentifier(ref fieldRecordRef, out tableRef))
				{
					tableRef = allRules.TableRef;
				}
				if (!DataLayer.Security.Authorization.HasFieldRight(sessionContext, tableRef, fieldRef, SecurityRight.Modify))
				{
					if (!read_onlyReferencedFields.Contains(fieldRef))
					{
						read_onlyReferencedFields.Add(fieldRef);
					}
				}
			}
			// When a referenced link field is also required, its enabled autofill targets that
			// appear on the form become constant read-only.
			if (allRules.AutoFill != null)
			{
				foreach (var autofill in allRules.AutoFill)
				{
					var linkFieldRef = autofill.Key;
					if (controlReferencedFields.Contains(linkFieldRef))
					{
						if (IsInRequiredFields(linkFieldRef, allRules))
						{
							foreach (var item in autofill.Value)
							{
								var fieldRef = item.Key;
								var autofillRule = item.Value;
								if (autofillRule.Disable)
								{
									continue;
								}
								if (tableMeta.ValidatedFields != null && tableMeta.ValidatedFields.ContainsKey(fieldRef))
								{
									continue; // will be added as a validated field
								}
								if (controlReferencedFields.Contains(fieldRef))
								{
									if (!read_onlyReferencedFields.Contains(fieldRef))
									{
										read_onlyReferencedFields.Add(fieldRef);
									}
								}
							}
						}
					}
				}
			}
			// Any field with a calculated rule of any type that appears on the form is read-only.
			if (tableMeta.CalculatedRules != null)
			{
				foreach (var calc in tableMeta.CalculatedRules)
				{
					var fieldRef = calc.Key;
					if (controlReferencedFields.Contains(fieldRef))
					{
						if (!read_onlyReferencedFields.Contains(fieldRef))
						{
							read_onlyReferencedFields.Add(fieldRef);
						}
					}
				}
			}
			// Refs starting with "[" point into a related table; they are read-only unless they
			// are the converted name of a link-field control on this form, which the user can
			// still edit through that control.
			foreach (var fieldRef in controlReferencedFields)
			{
				if (fieldRef.StartsWith("["))
				{
					bool referencedLinkField = false;
					foreach (var control in formControls.OfType<FormLinkFieldControlMetaData>())
					{
						string linkName;
						if (MobileUtils.TryConvertLinkFieldRef(control.FieldRef, tableMeta, out linkName, sessionContext))
						{
							if (linkName == fieldRef)
							{
								referencedLinkField = true;
								break;
							}
						}
					}
					if (!referencedLinkField && !read_onlyReferencedFields.Contains(fieldRef))
					{
						read_onlyReferencedFields.Add(fieldRef);
					}
				}
			}
			// All constant read-only fields go into a single rule, and only if there is at least
			// one.
			if (read_onlyReferencedFields.Count > 0)
			{
				dependencies.Add(new ReadOnlyConstantFieldListRule(read_onlyReferencedFields));
			}

			// The final-state rule covers every referenced field except the listed exceptions,
			// together with the expression that decides the final state.
			if (allRules.FinalStateRule != null)
			{
				var finalStateFields = new HashSet<string>(controlReferencedFields);
				if (allRules.FinalStateRule.Exceptions != null)
				{
					foreach (var fieldException in allRules.FinalStateRule.Exceptions)
					{
						finalStateFields.Remove(fieldException);
					}
				}
				dependencies.Add(new FinalStateFieldDependency(finalStateFields.ToList<string>(), allRules.FinalStateRule.Expression));
			}
			return dependencies;
		}

		/// <summary>
		/// Only checks that a required expression exists for the field; RequiredDisabled is not
		/// consulted.
		/// </summary>
		private static bool IsInRequiredFields(string fieldRef, IRuleMetaData allRules)
		{
			return allRules.RequiredExpressions != null && allRules.RequiredExpressions.ContainsKey(fieldRef);
		}

		/// <summary>
		/// Adds one dependency per required expression whose field appears on the form, skipping a
		/// field only when RequiredDisabled holds it with the value true.
		/// </summary>
		private static List<MobileFieldRule> GetRequiredRules(IRuleMetaData allRules, HashSet<string> controlReferencedFields,
			SessionContext sessionContext)
		{
			List<MobileFieldRule> dependencies = new List<MobileFieldRule>();
			if (allRules.RequiredExpressions != null)
			{
				foreach (var requiredExpression in allRules.RequiredExpressions)
				{
					if (allRules.RequiredDisabled == null
						|| !allRules.RequiredDisabled.ContainsKey(requiredExpression.Key)
						|| !allRules.RequiredDisabled[requiredExpression.Key])
					{
						string fieldRef = requiredExpression.Key;
						if (controlReferencedFields.Contains(fieldRef))
						{
							IExpressionMetaData expression = requiredExpression.Value;
							dependencies.Add(new RequiredFieldDependency(requiredExpression.Key, expression));
						}
					}
				}
			}
			return dependencies;
		}

		/// <summary>
		/// Turns autofill rules of referenced link fields, and formula-type calculated rules of
		/// referenced fields, into calculated-field dependencies. For autofill, the dependency is
		/// keyed by the link's id field when the field is a link, and the expression's refs are
		/// rewritten to the relationship path so the client can evaluate them against the linked
		/// record.
		/// </summary>
		private static List<MobileFieldRule> GetCalculatedRules(IRuleMetaData allRules, HashSet<string> controlReferencedFields,
			ITableMetaData tableMeta, SessionContext sessionContext)
		{
			List<MobileFieldRule> dependencies = new List<MobileFieldRule>();
			if (allRules.AutoFill != null)
			{
				foreach (var autofillKvp in allRules.AutoFill)
				{
					string linkFieldRef = autofillKvp.Key;
					string rowIdFieldRef = linkFieldRef;
					// Every autofill key must be a field of the table, because the Fields indexer
					// throws otherwise.
					ILinkMetaData linkMeta = tableMeta.Fields[linkFieldRef].Link;
					if (linkMeta != null)
					{
						rowIdFieldRef = linkMeta.LinkIdFieldRef;
					}
					foreach (var item in autofillKvp.Value)
					{
						IAutoFillRule autofillRule = item.Value;
						if (autofillRule.Disable)
						{
							continue;
						}
						var expressionMeta = autofillRule.AutoFillExpression;
						string fieldRef = item.Key;
						// The check is on the link field, not on the target field, so a target
						// field that is not on the form still gets a dependency.
						if (controlReferencedFields.Contains(linkFieldRef))
						{
							if (linkMeta != null)
							{
								// The first relationship whose foreign key is the link's id field
								// names the path, in the form "LinkTable.Tag".
								var linkRelationship = tableMeta.FindRelationshipsByForeignKey(sessionContext, linkMeta.LinkTableRef, linkMeta.LinkIdFieldRef).FirstOrDefault();
								expressionMeta = SubstituteOtherObjectFieldRefs(expressionMeta, linkMeta.LinkTableRef + "." + linkRelationship.Tag, linkFieldRef);
							}
							dependencies.Add(new CalculatedFieldDependency(fieldRef, rowIdFieldRef, expressionMeta));
						}
					}
				}
			}
			// Only Formula rules become dependencies; other calculated types still make the field
			// read-only through GetReadOnlyRules.
			if (tableMeta.CalculatedRules != null)
			{
				foreach (var calcKvp in tableMeta.CalculatedRules)
				{
					var calcRule = calcKvp.Value;
					if (calcRule.Calculated == CalculatedType.Formula)
					{
						var fieldRef = calcKvp.Key;
						if (controlReferencedFields.Contains(fieldRef))
						{
							dependencies.Add(new CalculatedFieldDependency(fieldRef, calcRule.CalculatedExpression));
						}
					}
				}
			}
			return dependencies;
		}

		/// <summary>
		/// Rewrites refs to the linked object into relationship-path refs and keeps the expression
		/// tree. E.g. with relationship "T.R" and link field "L", "(other)Name" becomes "[T.R]Name"
		/// and "[link:L]Phone" (matched case-insensitively) becomes "[T.R]Phone", while other refs
		/// are kept. An expression with no field refs is returned unchanged.
		/// </summary>
		private static MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData SubstituteOtherObjectFieldRefs(IExpressionMetaData sourceExpression, string relationshipName, string linkFieldName)
		{
			if (sourceExpression.FieldRefs == null)
			{
				return sourceExpression;
			}

			const string otherKeyword = "(other)";
			List<string> newFieldRefs = new List<string>(sourceExpression.FieldRefs.Count);
			// The link prefix is built from the link field name, so only refs to this link field
			// are rewritten.
			var link_linkfieldName = "[link:" + linkFieldName + "]";
			var newPattern = "[{0}]{1}";
			foreach (string originalFieldRef in sourceExpression.FieldRefs)
			{
				if (originalFieldRef.StartsWith(otherKeyword))
				{
					newFieldRefs.Add(string.Format(newPattern, relationshipName, originalFieldRef.Substring(otherKeyword.Length)));
				}
				else if (originalFieldRef.StartsWith(link_linkfieldName, StringComparison.OrdinalIgnoreCase))
				{
					newFieldRefs.Add(string.Format(newPattern, relationshipName, originalFieldRef.Substring(link_linkfieldName.Length)));

				}
				else
				{
					newFieldRefs.Add(originalFieldRef);
				}
			}
			// A new expression object is returned, so the source expression's field refs are left
			// unchanged.
			return new ExpressionMetaData
			{
				FieldRefs = newFieldRefs,
				Tree = (ExpressionMetaData.ExpressionNode)sourceExpression.Tree
			};
		}

		/// <summary>
		/// DO NOT CALL this method directly !!!
		/// This method is invoked by server-side implementation of invoking QuickAction stubs for mobile devices.
		/// </summary>
		/// <param name="quickActions">Is needed for View dialogs</param>
		private static void AddControlsToForm(IFormMetaData formMetadata, MobileFormMetaData targetMobileForm, List<ActionMetaData> quickActions,
			bool addTitle, SessionContext sessionContext, MobileMetadataCollector metaCollector)
		{
			// Cells are taken column by column and, within a column, by row, so all controls of
			// column 0 come before those of column 1. Controls that cannot be mapped are logged as
			// info rather than failing the form.
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(formMetadata.TableRef, sessionContext);
			foreach (IFormCellMetaData cellMetaData in formMetadata.Cells.OrderBy(c => c.Column).ThenBy(c => c.Row))
			{
				foreach (string ctrlName in cellMetaData.ControlNames)
				{
					IFormControlMetaData controlMetaData = formMetadata.Controls[ctrlName];
					FormDataControlMetaData dataControlMeta = controlMetaData as FormDataControlMetaData;
					bool addControl = false;
					try
					{
						// -1 marks a control type that is still undecided; the annotation and
						// validation checks below may choose one, and otherwise the control's
						// category decides.
						ControlType newControlType = (ControlType)(-1);
						if (dataControlMeta != null)
						{
							string fieldRef = dataControlMeta.FieldRef;
							if (fieldRef != null)
							{
								string linkFieldName;
								// A link field ref is replaced by its link-field name, and that
								// name is what the mobile control binds to.
								if (MobileUtils.TryConvertLinkFieldRef(fieldRef, tableMeta, out linkFieldName, sessionContext))
								{
									fieldRef = linkFieldName;
								}
								else
								{
									var realFieldMeta = MobileUtils.GetFieldMeta(fieldRef, tableMeta, sessionContext);
									if (realFieldMeta != null)
									{
										if (realFieldMeta.Annotations != null)
										{
											// Annotation checks run in a fixed order, Email group
											// first, then Phone, then Url, and only the first
											// match applies.
											if (realFieldMeta.Annotations.ContainsKey(FieldAnnotationKind.Url.ToString()) ||
												realFieldMeta.Annotations.ContainsKey(FieldAnnotationKind.EmailHref.ToString()) ||
												realFieldMeta.Annotations.ContainsKey(FieldAnnotationKind.GetMail.ToString()))
											{
												newControlType = ControlType.Email;
											}
											else if (realFieldMeta.Annotations.ContainsKey(FieldAnnotationKind.GetPhone.ToString()) ||
												realFieldMeta.Annotations.ContainsKey(FieldAnnotationKind.TelefonNumber.ToString()))
											{
												newControlType = ControlType.Phone;
											}
											else if (realFieldMeta.Annotations.ContainsKey(FieldAnnotationKind.HyperlinkURL.ToString()))
											{
												newControlType = ControlType.Url;
											}
										}
										IValidatedFieldMetaData validation;
										// A validated field becomes a validation list whatever its
										// annotations said.
										if (tableMeta.ValidatedFields != null && tableMeta.ValidatedFields.TryGetValue(fieldRef, out validation))
										{
											newControlType = ControlType.ValidationList;
										}
									}
								}
							}

							// When a type was already chosen, the short-circuit skips the category
							// mapping; otherwise the mapping both decides whether the control is
							// supported and sets its type.
							if (newControlType != ((ControlType)(-1)) || MobileUtils.ConvertControlCategoryToMobileControlType(dataControlMeta.Category, out newControlType))
							{
								// In header mode, a top cell in column 0 sets the identifier field
								// and any other top cell sets the title field; with several such
								// cells the last one processed wins, and the unconverted field ref
								// is used.
								if (addTitle && cellMetaData.CellVAlign == "top")
								{
									if (cellMetaData.Column == 0)
									{
										targetMobileForm.DisplayIdentifierField = dataControlMeta.FieldRef;
									}
									else
									{
										targetMobileForm.DisplayTitleField = dataControlMeta.FieldRef;
									}
								}
								else
								{
									FormControlMetadata mobileFormControlMeta = new FormControlMetadata();
									// Link-field selectors carry their link field and picker grid;
									// the grid is recorded in the collector so
									// CreateWorkspaceMetaData can build it afterwards.
									if (newControlType == ControlType.LinkFieldSelector)
									{
										FormLinkFieldControlMetaData linkField = dataControlMeta as FormLinkFieldControlMetaData;
										mobileFormControlMeta = new LinkFormControlMetadata()
										{
											LinkFieldRef = linkField.LinkFieldRef,
											LinkGridName = linkField.LinkGridName,
										};
										var linkFieldMobileFormControlMeta = ((LinkFormControlMetadata)mobileFormControlMeta);
										if (!string.IsNullOrEmpty(linkFieldMobileFormControlMeta.LinkGridName))
										{
											var gridMetaEntity = Meta.Readonly.Get<IGridMetaData>(linkFieldMobileFormControlMeta.LinkGridName, sessionContext);
											if (gridMetaEntity != null)
											{
												// A grid is recorded once per grid name, keyed by
												// the first field ref that uses it.
												if (metaCollector.LinkGrids.Find((kvp) => kvp.Value.Name == gridMetaEntity.Name).Key == null)
												{
													metaCollector.LinkGrids.Add(new KeyValuePair<string, IGridMetaData>(fieldRef, gridMetaEntity));
												}
											}
											else
											{
												MobileUtils.LogInfo(string.Format("{0}: List '{1}' is not found. Specified at '{2}' form, '{3}' control.", sessionContext.ApplicationID(),
													linkFieldMobileFormControlMeta.LinkGridName == null ? "(null)" : linkFieldMobileFormControlMeta.LinkGridName,
													formMetadata.Name, controlMetaData.Name), sessionContext);
											}
										}
									}
									// Every data control is read through FormLabelControlMetaData
									// to get its label.
									mobileFormControlMeta.Label = ((FormLabelControlMetaData)dataControlMeta).Label;
									mobileFormControlMeta.FieldRef = fieldRef;
									mobileFormControlMeta.ControlType = newControlType;
									mobileFormControlMeta.Name = dataControlMeta.Name;
									targetMobileForm.Controls.Add(mobileFormControlMeta);
								}
								// Header cells also set addControl, so they are not logged as
								// unsupported.
								addControl = true;
							}
						}
						else if (controlMetaData.Category == FormControlCategory.CommandButton)
						{
							// A button is not added as a control; it only contributes a quick
							// action when its JSON command data holds a QuickActionId, and
							// otherwise it is logged as unsupported.
							FormCommandButtonControlMetaData buttonControlMeta = (FormCommandButtonControlMetaData)formMetadata.Controls[ctrlName];
							if (!string.IsNullOrEmpty(buttonControlMeta.ButtonAction.CommandData))
							{
								var commandData = JsonReadWrite.JsonObject.JsonToDictionary(buttonControlMeta.ButtonAction.CommandData);
								if (commandData.TryGetValue("QuickActionId", out object quickActionId))
								{
									quickActions.Add(new ActionMetaData()
									{
										ActionId = quickActionId.ToString(),
										DisplayName = ((FormLabelControlMetaData)buttonControlMeta).Label
									});
									addControl = true;
								}
							}
						}
						else if (controlMetaData.Category == FormControlCategory.Label)
						{
							// A label becomes a separator carrying the label text.
							FormLabelControlMetaData labelControlMeta = (FormLabelControlMetaData)controlMetaData;
							targetMobileForm.Controls.Add(new FormControlMetadata
							{
								ControlType = ControlType.Separator,
								Label = labelControlMeta.Label
							});

							addControl = true;
						}
					}
					catch (NotSupportedException ex)
					{
						// A NotSupportedException from the mapping is logged as an error and the
						// control is also reported below as unsupported.
						MobileUtils.LogError("Not supported control", ex, sessionContext);
						addControl = false;
					}
					if (!addControl)
					{
						MobileUtils.LogInfo(string.Format("{0}: Control category {1} is not supported in '{2}' form.", sessionContext.ApplicationID(),
							controlMetaData.Category, formMetadata.Name), sessionContext);
					}
				}
			}
		}

		/// <summary>
		/// For mobile platforms
		/// </summary>
		private static BusinessObject GetTemplateForNewObject(string formName, string tableRef, string relationshipTag, BusinessObject masterObject,
			SessionContext sessionContext)
		{
			//when prolog is changed, change is also needed in other spots.
			string objectId = "(newcli1)";

			// Without a master object, the defaults are computed with no dependency info and no
			// master data.
			DependentInfo depInfo = null;
			DataModel depData = null;
			if (masterObject != null)
			{
				depInfo = new DependentInfo()
				{
					MasterObjectId = masterObject.RecId,
					MasterObjectTableRef = masterObject.TableRef,
					RelationshipTag = relationshipTag,
					DependentRel2Name = null
				};
				depData = masterObject.CreateDataModelFromBusinessObject(sessionContext);
			}
			// Default values for the form are computed under the temporary client id, so the
			// object below is looked up by that same id.
			FormServiceResult getDefaultDataResult = FormData.GetFormDefaultData(formName, tableRef, objectId, depInfo, depData, null, null, null, sessionContext);

			// The default data must contain the object under that id, because the dictionary
			// indexer throws otherwise.
			BusinessObject result = getDefaultDataResult.Data.Objects[objectId].CreateBusinessObject();
			Dictionary<string, List<BusinessObject>> relationshipNameToBusinessObjects =
				new Dictionary<string, List<BusinessObject>>();
			SerializableDictionary<string, string> relationToRecIdDict = null;
			// Related objects are rebuilt only when the default data lists relationships for the
			// new record.
			if (getDefaultDataResult.Data.ObjectRelationships.TryGetValue(result.RecId, out relationToRecIdDict))
			{
				foreach (var field in result.Fields)
				{
					// Each "_RecID" field with a value is treated as the id of a related object in
					// the default data; its relationship name is found by reverse lookup of that
					// id in this record's relationship map.
					if (field.Name.EndsWith("_RecID") && field.Value != null)
					{
						DataObject relatedObject;
						string relatedObjectRecId = field.Value.ToString();
						string relationOwnerRel2Name = null;
						if (getDefaultDataResult.Data.Objects.TryGetValue(relatedObjectRecId, out relatedObject))
						{
							// The first relationship name mapped to the id wins.
							foreach (var relRecIdKvp in relationToRecIdDict)
							{
								if (relRecIdKvp.Value == relatedObjectRecId)
								{
									relationOwnerRel2Name = relRecIdKvp.Key;
									break;
								}
							}
						}
						if (relationOwnerRel2Name != null)
						{
							const string linkPrefix = "link:";
							//HACK: Link field names are passed with the "link:" prefix which tells the processing code that it's a one-to -many relationship (not many-to-one as one would expect) and the field name is a link field name.
							if (relationOwnerRel2Name.StartsWith(linkPrefix))
							{
								// E.g. "link:Owner" gives the link field "Owner", and the name is
								// then rewritten to "LinkTable.Tag" using the first relationship
								// whose foreign key is the link's id field.
								string linkFieldName = relationOwnerRel2Name.Substring(linkPrefix.Length, relationOwnerRel2Name.Length - linkPrefix.Length);
								var masterTableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
								ILinkMetaData linkFieldMeta = masterTableMeta.Fields[linkFieldName].Link;
								var otherSideRelationship = masterTableMeta.FindRelationshipsByForeignKey(sessionContext, linkFieldMeta.LinkTableRef, linkFieldMeta.LinkIdFieldRef).FirstOrDefault();
								relationOwnerRel2Name = linkFieldMeta.LinkTableRef + "." + otherSideRelationship.Tag;
							}

							List<BusinessObject> relatedObjects;
							if (!relationshipNameToBusinessObjects.TryGetValue(relationOwnerRel2Name, out relatedObjects))
							{
								relationshipNameToBusinessObjects[relationOwnerRel2Name] = relatedObjects = new List<BusinessObject>();
							}
							// The same related object is added only once per relationship, even
							// when several "_RecID" fields point to it.
							if (relatedObjects.Find(o => o.RecId == relatedObject.RecordId) == null) // 1-to-many fix, add only if the objects is not there already
							{
								var relatedBusinessObject = relatedObject.CreateBusinessObject();
								relatedObjects.Add(relatedBusinessObject);
							}
						}
					}
				}
			}
			// Relationships are set only when at least one related object was found; otherwise the
			// value from CreateBusinessObject is left as it is.
			if (relationshipNameToBusinessObjects.Count > 0)
			{
				List<Relationship> relationships = new List<Relationship>(relationshipNameToBusinessObjects.Count);
				foreach (var item in relationshipNameToBusinessObjects)
				{
					Relationship rel = new Relationship()
					{
						Name = item.Key,
						BusinessObjects = item.Value.ToArray()
					};
					relationships.Add(rel);
				}
				result.Relationships = relationships.ToArray();
			}
			return result;
		}

		/// <summary>
		/// Returns the metadata that changed since the client's sync point together with the
		/// records of one workspace for the session's current role, building the metadata first so
		/// the workspace's grid options can be merged into the data request.
		/// </summary>
		public WorkspaceDataResult GetWorkspaceData(string workspaceName, WorkspaceOptions workspaceOptions, long lastWorkspaceMetaSyncDateTicks)
		{
			SessionContext sessionContext = ValidateCookieAndGetContext();

			try
			{
				WorkspaceDataResult result = new WorkspaceDataResult();
				// The client's sync date comes as ticks; 0 gives DateTime.MinValue and so a full
				// rebuild.
				MobileMetadataCollector globalCollector = new MobileMetadataCollector(new DateTime(lastWorkspaceMetaSyncDateTicks));
				var workspacesDefaultSearches = FillWorkspacesMeta(globalCollector, sessionContext.CurrentRole(), sessionContext);
				result.ModifiedWorkspaces = globalCollector.WorkspacesMeta;

				// A workspace that is no longer in the role, or that could not be built, is
				// reported as removed with an empty record set.
				var ws = result.ModifiedWorkspaces.Workspaces.Find(w => w.Name == workspaceName);
				if (ws == null)
				{
					result.IsRemoved = true;
					result.Data = BusinessObjectRecordset.Create(new List<BusinessObject>());
					return result;
				}

				WorkspaceOptions finalWorkspaceOptions = workspaceOptions;
				// The grid is in the collector only when it was rebuilt in this call; then the
				// client's filter values and sort choices are merged into the fresh options and
				// stored on the list, so the returned metadata carries them too, and otherwise the
				// client's options are used as sent.
				var list = globalCollector.GetGrid(ws.GridName);
				if (list != null)
				{
					finalWorkspaceOptions = list.Options = MergeWorkspaceOptions(workspaceOptions, list.Options);
				}

				IFormViewMetaData formViewMeta;
				string tableRef, layoutName;
				MobileUtils.GetWorkspaceAndFormViewData2(ws.LayoutName, sessionContext, out formViewMeta, out tableRef, out layoutName);

				// Every workspace found above has an entry here, because FillWorkspacesMeta writes
				// the map and adds the workspace in the same step.
				string defaultSearchName = workspacesDefaultSearches[workspaceName];
				List<BusinessObject> boList = MobileDataProvider.GetDataWithReferencedFields(layoutName, formViewMeta, tableRef, defaultSearchName, finalWorkspaceOptions, sessionContext);
				result.Data = BusinessObjectRecordset.Create(boList);
				return result;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		/// <summary>
		/// Carries the client's choices into freshly built options and returns the new options,
		/// changed in place. When either side is null the new options are returned as they are,
		/// which may be null.
		/// </summary>
		private static WorkspaceOptions MergeWorkspaceOptions(WorkspaceOptions oldOptions, WorkspaceOptions newOptions)
		{
			if (oldOptions == null || newOptions == null)
			{
				return newOptions;
			}
			// Each old prompt value that is not null is copied to the new prompt with the same
			// object type and field name; new prompts without a match keep their defaults.
			if (oldOptions.Filter != null && newOptions.Filter != null)
			{
				var newPromptValues = newOptions.Filter.Select((pd) => pd.Value);
				foreach (var oldValue in oldOptions.Filter.Select((pd) => pd.Value).Where((pv) => pv.Value != null))
				{
					QuickActionPromptValue newValue = newPromptValues.FirstOrDefault((pv) => pv.ObjectType == oldValue.ObjectType && pv.FieldName == oldValue.FieldName);
					if (newValue != null)
					{
						newValue.Value = oldValue.Value;
					}
				}
			}
			// Only inactive new sort fields can be turned on from the old options; e.g. new "A
			// asc" active and "B desc" inactive, with the client having "B desc" active, leaves
			// both active, so the client cannot turn off a server-side default.
			if (oldOptions.SortFields != null && newOptions.SortFields != null)
			{
				foreach (var sortField in newOptions.SortFields)
				{
					if (sortField.IsActive)
					{
						continue;
					}
					var oldSortField = oldOptions.SortFields.FirstOrDefault(sf => sf.FieldRef == sortField.FieldRef && sf.Direction == sortField.Direction);
					if (oldSortField != null)
					{
						sortField.IsActive = oldSortField.IsActive;
					}
				}
			}
			return newOptions;
		}

		/// <summary>
		/// The prompt Label is what identifies them in case they are "on" the actual action as opposed to be on the data selection and retrieval phase
		/// </summary>
		public QuickActionResult ExecuteServerAction(string actionId, string layoutName, string formName, string objectId, string tableRef, List<QuickActionPromptValue> promptValues)
		{
			// Runs a quick action on an existing object, then returns either the prompts the
			// action still needs, the save or action errors, or the reloaded object.
			var sessionContext = ValidateCookieAndGetContext();

			try
			{
				const bool saveBeforeAction = true;
				// No client data or save items are passed, so only the action runs on the stored
				// object; isnew false requires the object to exist.
				FormActionParams formParams = new FormActionParams
				{
					actionId = actionId,
					actualObjectType = tableRef,
					clientData = null,
					formNames = new List<string>() { formName },
					isnew = false,
					objectId = objectId
				};

				ActionParams actionParams = new ActionParams()
				{
					FormParams = formParams
				};

				// Prompts without an object type are attached to the action's table.
				var promptParams = CreatePromptParams(promptValues, tableRef);

				SaveAndActionResponse response = SaveBatch.SaveDataExecuteAction(
					sessionContext, saveBeforeAction, null, actionParams, new ExecuteAction(),
					null, promptParams, new Dictionary<string, ChangeLogState>());

				QuickActionResult actionResult = new QuickActionResult();
				// A collector dated at the current UTC time is passed to prompt creation.
				MobileMetadataCollector metaCollector = new MobileMetadataCollector(DateTime.UtcNow);

				try
				{
					// True means the response held errors: either prompts were filled in for the
					// client or an error text was set, and the object is not reloaded.
					if (FillPromptsOrErrors(actionResult, response, promptValues, sessionContext, metaCollector))
					{
						return actionResult;
					}
				}
				catch (MobileQuickActionParameterMissingException ex)
				{
					// Missing required prompt values come back as a plain error message, not as a
					// fault.
					return new QuickActionResult() { ErrorMessage = ex.Message };
				}

				// Reload failures become an error message on the result instead of an exception.
				var result = GetObjectDataInternal(objectId, layoutName, formName, null, sessionContext);
				actionResult.AffectedObject = result.AffectedObject;
				actionResult.ErrorMessage = result.ErrorMessage;
				return actionResult;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		/// <summary>
		/// Converts mobile prompt values to server prompt data; null input gives null, so the save
		/// is called without prompts.
		/// </summary>
		private static List<PromptData> CreatePromptParams(IEnumerable<QuickActionPromptValue> promptValues, string defaultTableRef)
		{
			if (promptValues == null)
			{
				return null;
			}
			// The action object type falls back to the default table when a prompt has none, while
			// the prompt object type keeps the raw value; the value is converted to the prompt's
			// field type.
			return promptValues.Select(p =>
			new PromptData
			{
				FieldName = p.FieldName,
				FieldType = p.FieldType,
				ActionObjectType = (!string.IsNullOrEmpty(p.ObjectType)) ? p.ObjectType : defaultTableRef,
				ActionObjectId = p.RecId,
				PromptObjectType = p.ObjectType,
				PromptObjectId = p.RecId,
				ActionId = p.ActionId,
				Value = QuickActionMetadataUtils.ConvertValueToFieldType(p.Value, p.FieldType),
				Label = p.Label,
				Hidden = false,
			}).ToList();
		}

		/// <summary>
		/// Returns false when the response has no errors. Otherwise it returns true after either
		/// filling the prompt list, when prompts are required and there are no response errors, or
		/// setting the error text. Supplied values that are still null for a requested prompt raise
		/// MobileQuickActionParameterMissingException first.
		/// </summary>
		private static bool FillPromptsOrErrors(QuickActionResult actionResult, SaveAndActionResponse response,
			List<QuickActionPromptValue> suppliedValues, SessionContext sessionContext, MobileMetadataCollector metaCollector)
		{
			if (response.errors != null && response.errors.HasErrors())
			{
				// A response that needs prompts but also holds response errors is reported as an
				// error, not as a prompt request.
				if (response.IsPromptRequired && !response.errors.HasResponseErrors())
				{
					StringBuilder errors = new StringBuilder();
					// Supplied values are matched by label; e.g. a supplied "Reason" with a null
					// value produces the line "Reason: value is required", and several such lines
					// are joined with newlines.
					if (suppliedValues != null)
					{
						foreach (var pd in response.promptParams)
						{
							var suppliedValue = suppliedValues.Find(v => v.Label == pd.Label);
							if (suppliedValue != null && suppliedValue.Value == null)
							{
								if (errors.Length > 0)
								{
									errors.AppendLine();
								}
								errors.Append(suppliedValue.Label); errors.Append(": value is required");
							}
						}
					}
					if (errors.Length > 0)
					{
						throw new MobileQuickActionParameterMissingException(errors.ToString());
					}

					// Each requested prompt is rebuilt from the client's own value when one
					// matches its action id and label, otherwise from server metadata.
					List<MobilePromptData> mobilePromptData = new List<MobilePromptData>();
					foreach (var pd in response.promptParams)
					{
						MobilePromptData mpd = null;
						if (suppliedValues != null)
						{
							var existingValueData = suppliedValues.Find(mpd1 => mpd1.ActionId == pd.ActionId && mpd1.Label == pd.Label);
							if (existingValueData != null)
							{
								mpd = QuickActionMetadataUtils.CreatePromptDataFromExistingValue(pd.Label, existingValueData);
							}
						}
						if (mpd == null)
						{
							mpd = QuickActionMetadataUtils.CreatePromptData(pd, sessionContext, metaCollector);
						}
						// Prompts the server marks hidden, or that already carry a value, are
						// hidden from the user.
						mpd.Hidden = pd.Hidden || pd.Value != null;
						mobilePromptData.Add(mpd);
					}
					actionResult.PromptData = mobilePromptData;
				}
				else
				{
					// Any other error set, including a prompt request that came with response
					// errors, is flattened into one message.
					actionResult.ErrorMessage = GetSaveErrorMessageText(response.errors);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Carries the missing-prompt message from FillPromptsOrErrors to its callers, which turn
		/// it into an ErrorMessage on the result.
		/// </summary>
		private class MobileQuickActionParameterMissingException : Exception
		{
			public MobileQuickActionParameterMissingException(string message) : base(message)
			{

			}
		}

		/// <summary>
		/// Flattens save errors into one text with one line per message, in this order: general
		/// messages, object-level validation messages "Type:message(id X)", field messages "Label
		/// of DisplayName: message", then data-conflict messages.
		/// </summary>
		private static string GetSaveErrorMessageText(SaveResponseErrors errors)
		{
			List<string> messages = new List<string>();

			var responseErrors = errors.errorMessages;
			if (responseErrors != null && responseErrors.Count > 0)
			{
				messages.AddRange(responseErrors);
			}

			// Object messages cover unique-field and required-if-new failures, and field messages
			// cover invalid link-field values, as the inline notes say.
			var vErrors = errors.validationErrors;
			if (vErrors != null && vErrors.Count > 0)
			{
				foreach (var kvp in vErrors)
				{
					//Unique field error
					//RequiredIfNew failed field error
					if (kvp.Value.objectMessages != null && kvp.Value.objectMessages.Count > 0)
					{
						foreach (var message in kvp.Value.objectMessages)
						{
							messages.Add(kvp.Value.objectType + ":" + message + "(id " + kvp.Value.objectId + ")");
						}
					}

					//Invalid value link field error
					if (kvp.Value.fieldErrors != null && kvp.Value.fieldErrors.Count > 0)
					{
						foreach (var fieldErrorEntry in kvp.Value.fieldErrors)
						{
							foreach (var message in fieldErrorEntry.Value.fieldMessages)
							{
								string error = string.Format("{0} of {1}: {2}", fieldErrorEntry.Value.fieldLabel, kvp.Value.objectDisplayName, message);
								messages.Add(error);
							}
						}
					}
				}
			}
			// Each data-conflict field line combines object type, field label, the formatted old,
			// new and current values, the data index and the object id; null values are shown as
			// empty text.
			var dataConflictErrors = errors.dataConflictErrors;
			if (dataConflictErrors != null && dataConflictErrors.Count > 0)
			{
				foreach (var e in dataConflictErrors)
				{
					var conflict = e.Value;
					//Unique field error
					//RequiredIfNew failed field error
					if (conflict.objectMessages != null)
					{
						foreach (var message in conflict.objectMessages)
						{
							messages.Add(e.Value.objectType + ":" + message + "(id " + e.Value.objectId + ")");
						}
					}

					//Invalid value link field error
					if (conflict.fieldErrors != null)
					{
						var httpContext = ContextConverter.Convert(HttpContext.Current);
						foreach (var fieldErrorEntry in conflict.fieldErrors)
						{
							string localizedMessage = SaaS.WebUI.S._S("old value {0} new value {1} db value {2}", httpContext, fieldErrorEntry.Value.fieldOldValue?.ToString() ?? "", fieldErrorEntry.Value.fieldNewValue?.ToString() ?? "", fieldErrorEntry.Value.fieldCurrentValue?.ToString() ?? "");
							string conflictData = $"{e.Value.objectType}.{fieldErrorEntry.Value.fieldLabel}:{localizedMessage}({fieldErrorEntry.Value.fieldDataIndex} in {e.Value.objectId})";
							messages.Add(conflictData);
						}
					}
				}
			}

			// Every message, including the last, ends with a line break; no messages give an empty
			// string.
			StringBuilder sb = new StringBuilder();
			foreach (string item in messages)
			{
				sb.AppendLine(item);
			}
			return sb.ToString();
		}

		/// <summary>
		/// DO NOT CALL from ASPX code. Can only be invoked from Mobile meta data
		/// </summary>
		public MobileValidationListValues GetPromptFieldValueList2(string tableRef, string fieldRef, string fieldValue, string validationList, List<QuickActionPromptValue> otherValues, BusinessObject businessObject)
		{
			// Returns the values of a prompt's validation list, computed against the client's
			// business object after the other prompt values have been written onto it.
			var sessionContext = ValidateCookieAndGetContext();
			int maximumRowsForValidationList = Global.MaximumRowsForValidationList;

			// A non-positive global limit falls back to 500 rows.
			if (maximumRowsForValidationList <= 0)
			{
				maximumRowsForValidationList = 500;
			}

			// Other prompt values are written onto fields of the same name; names the object does
			// not have are ignored.
			foreach (var otherFieldValue in otherValues)
			{
				var field = businessObject.GetField(otherFieldValue.FieldName);
				if (field != null)//We need full list always, e.g. Category, but sould value keep initial value
				{
					field.Value = otherFieldValue.Value;
				}
			}

			DataModel clientDataModel = businessObject.CreateDataModelFromBusinessObject(sessionContext);

			try
			{
				var validationListData = ValidationListDataController.GetPromptValidationListData(sessionContext,
					clientDataModel, businessObject.RecId, tableRef, fieldRef, validationList, fieldValue);

				// Rows already typed as object[] are reused; other arrays are copied element by
				// element into a new object[].
				List<object[]> result = new List<object[]>(validationListData.Count);
				foreach (var valuesArray in validationListData)
				{
					var convertedValuesArray = valuesArray as object[];
					if (convertedValuesArray == null)
					{
						convertedValuesArray = new object[valuesArray.Length];
						valuesArray.CopyTo(convertedValuesArray, 0);
					}
					result.Add(convertedValuesArray);
				}
				// HasMore only compares the count with the limit; the rows are not cut here, and
				// no field names are sent.
				var resultMobileValidationListValues = new MobileValidationListValues
				{
					Data = result,
					FieldNames = new string[0], 
					HasMore = result.Count > maximumRowsForValidationList
				};
				return resultMobileValidationListValues;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}

		}

		/// <summary>
		/// DO NOT CALL from ASPX code. Can only be invoked from Mobile meta data
		/// </summary>
		public MobileValidationListValues GetPromptFieldValueList(string tableRef, string fieldRef, string fieldValue, string validationList
			, List<QuickActionPromptValue> otherValues)
		{
			var sessionContext = ValidateCookieAndGetContext();
			try
			{
				// An empty search value is passed as null.
				if (string.IsNullOrEmpty(fieldValue))
				{
					fieldValue = null;
				}

				var result = QuickActionMetadataUtils.GetPromptFieldValueList(tableRef, fieldRef, fieldValue, validationList, otherValues, sessionContext);
				return result;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		/// <summary>
		/// Used by mobile apps only. Server code must call QuickActionMetadataUtils.GetFormValidationListData directly.
		/// </summary>
		public Dictionary<string, MobileValidationListValues> GetValidationListData(MobileValidationListParameters validationListParameters)
		{
			var sessionContext = ValidateCookieAndGetContext();
			// The parameters must carry the business object, which supplies the table ref, record
			// id and client data model.
			var businessObject = validationListParameters.BusinessObject;

			try
			{
				DataModel clientDataModel = businessObject.CreateDataModelFromBusinessObject(sessionContext);

				MobileMetadataCollector metaCollector = new MobileMetadataCollector(DateTime.UtcNow);
				var validationListData = QuickActionMetadataUtils.GetFormValidationListData(businessObject.TableRef, businessObject.RecId,
					clientDataModel, validationListParameters, sessionContext, metaCollector);
				return validationListData;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		private static List<MobileValidatedField> GetValidationListDataInternal(string tableRef, string objectId, DataModel masterFormValues,
			List<string> validatedFields, SessionContext sessionContext, MobileMetadataCollector metaCollector)
		{
			// Without master values, a fresh model holds an empty object of the table under the
			// given id, so list conditions are evaluated against a blank record.
			if (masterFormValues == null)
			{
				masterFormValues = new DataModel();
				masterFormValues.Objects[objectId] = new DataObject(Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext));
			}
			var result = QuickActionMetadataUtils.GetFormValidationFields(tableRef, objectId, masterFormValues, validatedFields, sessionContext, metaCollector);
			return result;
		}

		/// <summary>
		/// Saves the changes of the batch and returns the first changed object, reloaded with the given layout and form.
		/// </summary>
		public QuickActionResult SaveBusinessObject(SaveObjectBatch saveBatch, string layoutName, string formName)
		{
			// Saves a batch of client changes, then returns either prompts, errors, or the first
			// changed object reloaded with the given layout and form.
			var sessionContext = ValidateCookieAndGetContext();

			try
			{
				ActionParams actionParams = null;

				// The batch's prompts are converted without a default table ref.
				var promptParams = CreatePromptParams(saveBatch.Prompts, null);

				const bool saveBeforeAction = true;
				// The order matters: link fields first, because they may add id and category
				// values to the changes; then validation-list original values, dates and currency,
				// all before the changes are turned into save items.
				var changes = saveBatch.Changes;
				ProcessLinkFields(changes, sessionContext);
				ProcessValidationListOriginalValues(changes, sessionContext);
				ProcessDateFields(changes, sessionContext);
				ProcessCurrencyFields(changes, sessionContext);
				// Save items are keyed by object id, so two changes for the same object make Add
				// throw.
				Dictionary<string, SaveDataItem> saveItems = new Dictionary<string, SaveDataItem>();
				string firstStringObjectId = null;
				foreach (var change in changes)
				{
					SaveDataItem clientSaveItem = CreateSaveItem(change, sessionContext);
					saveItems.Add(clientSaveItem.objectId, clientSaveItem);

					// The first change decides which object is reloaded after the save.
					if (firstStringObjectId == null)
					{
						firstStringObjectId = clientSaveItem.objectId;
					}
				}

				// No action is run, only the save with its prompts.
				SaveAndActionResponse response = SaveBatch.SaveDataExecuteAction(
					sessionContext, saveBeforeAction, saveItems, actionParams, new ExecuteAction(),
					null, promptParams, new Dictionary<string, ChangeLogState>());

				QuickActionResult actionResult = new QuickActionResult();
				MobileMetadataCollector metaCollector = new MobileMetadataCollector(DateTime.UtcNow);

				try
				{
					if (FillPromptsOrErrors(actionResult, response, saveBatch.Prompts, sessionContext, metaCollector))
					{
						return actionResult;
					}
				}
				catch (MobileQuickActionParameterMissingException ex)
				{
					return new QuickActionResult() { ErrorMessage = ex.Message };
				}

				string firstValueObjectId;
				// A client-side id such as "(newcli1)" is mapped to the id the save assigned,
				// through newObjectIds.
				if (IsNewObjectId(firstStringObjectId))
				{
					firstValueObjectId = response.newObjectIds[firstStringObjectId];
				}
				else
				{
					firstValueObjectId = firstStringObjectId;
				}
				// The object is reloaded without a default search.
				var result = GetObjectDataInternal(firstValueObjectId, layoutName, formName, null, sessionContext);
				actionResult.AffectedObject = result.AffectedObject;
				actionResult.ErrorMessage = result.ErrorMessage;
				return actionResult;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		/// <summary>
		/// Wraps Currency field values of create and update changes in Currency objects. The code
		/// comes from the current data's "&lt;field&gt;_Currency" value, or an empty string when
		/// missing; e.g. Amount 12.5 with Amount_Currency "USD" becomes Currency(12.5, "USD").
		/// Every changed field name must exist in the table metadata.
		/// </summary>
		private void ProcessCurrencyFields(List<SaveObjectChange> changes, SessionContext sessionContext)
		{
			List<SaveObjectChange> updateCreateChanges = new List<SaveObjectChange>(changes.Where(c => c.Op == EditOperator.Create || c.Op == EditOperator.Update));

			for (int i = 0; i < updateCreateChanges.Count; i++)
			{
				var change = updateCreateChanges[i];
				var changeTableMeta = Meta.Readonly.Get<ITableMetaData>(change.ObjectInfo.ObjectType, sessionContext);

				foreach (var field in change.Values)
				{
					string fieldRef = field.Name;
					string codeFieldRef = fieldRef + "_Currency";
					if (changeTableMeta.Fields[fieldRef].DataType == MetaDataDefinition.DBDataType.Currency)
					{
						// Current data must be present on the change, since the code is read from
						// it.
						string currencyCode = change.CurrentData.GetValue(codeFieldRef)?.ToString() ?? "";

						if (field.Value != null)
							field.Value = new Currency(Convert.ToDecimal(field.Value), currencyCode);

						// The original value is wrapped the same way, using the original code when
						// present and otherwise the current one.
						var oldData = change.OriginalValues.FirstOrDefault(v => v.Name == fieldRef);
						if (oldData != null && oldData.Value != null)
						{
							var oldDataCode = change.OriginalValues.FirstOrDefault(v => v.Name == codeFieldRef);
							oldData.Value = new Currency(Convert.ToDecimal(oldData.Value), oldDataCode?.Value.ToString() ?? currencyCode);
						}
					}
				}

			}
		}

		/// <summary>
		/// Applies the date conversion to values, original values, pure values and current data of
		/// every change, whatever its operation.
		/// </summary>
		private void ProcessDateFields(List<SaveObjectChange> changes, SessionContext sessionContext)
		{
			foreach (var change in changes)
			{
				var changeTableMeta = Meta.Readonly.Get<ITableMetaData>(change.ObjectInfo.ObjectType, sessionContext);
				ProcessDateFields(change.Values, changeTableMeta);
				ProcessDateFields(change.OriginalValues, changeTableMeta);
				ProcessDateFields(change.PureValues, changeTableMeta);
				if (change.CurrentData != null)
				{
					ProcessDateFields(change.CurrentData.Fields, changeTableMeta);
				}
			}
		}

		/// <summary>
		/// Resolves link fields in create and update changes. For a link's "_RecID" field, the
		/// link's category field is set to the link table's designer name. For a link field without
		/// a non-empty "_RecID" in the same change, the typed text is searched with the link-field
		/// selector, and exactly one hit sets the id and category fields. Errors are logged with
		/// the field and table, then rethrown.
		/// </summary>
		private void ProcessLinkFields(List<SaveObjectChange> changes, SessionContext sessionContext)
		{
			List<SaveObjectChange> updateCreateChanges = new List<SaveObjectChange>(changes.Where(c => c.Op == EditOperator.Create || c.Op == EditOperator.Update));

			for (int i = 0; i < updateCreateChanges.Count; i++)
			{
				var change = updateCreateChanges[i];

				var changeTableMeta = Meta.Readonly.Get<ITableMetaData>(change.ObjectInfo.ObjectType, sessionContext);
				// The loop runs over a snapshot, because AddSaveChange may append to change.Values
				// while it runs.
				List<Field> cachedValues = new List<Field>(change.Values);
				foreach (var field in cachedValues)
				{
					string fieldRef = field.Name;
					string linkFieldRef = fieldRef;
					bool isLinkRecId = false;
					// "X_RecID" counts as a link id only when "X" is a field with link metadata;
					// otherwise the full name is used as the field ref below and must exist in the
					// table.
					if (fieldRef.EndsWith("_RecID"))
					{
						var linkCandidate = fieldRef.Substring(0, fieldRef.Length - "_RecID".Length);
						IFieldMetaData linkFieldCandidateMeta;
						if (changeTableMeta.Fields.TryGetValue(linkCandidate, out linkFieldCandidateMeta))
						{
							if (linkFieldCandidateMeta.Link != null)
							{
								linkFieldRef = linkFieldCandidateMeta.FieldName;
								isLinkRecId = true;
							}
						}
					}
					var fieldMeta = changeTableMeta.Fields[linkFieldRef];

					var linkMeta = fieldMeta.Link;
					bool isLinkCategory = false;
					if (!isLinkRecId)
					{
						isLinkCategory = linkMeta != null && linkMeta.LinkTableRef != null;
					}

					if (isLinkRecId || isLinkCategory)
					{
						string objectId = change.ObjectInfo.ObjectId;
						string objectType = change.ObjectInfo.ObjectType;
						var fieldValue = field.Value;
						var businessObject = change.CurrentData;
						// When the change already carries an id for the link, the displayed text
						// is not searched again.
						if (isLinkCategory)
						{
							string linkRecIdFieldRef = linkFieldRef + "_RecID";
							var lrid = cachedValues.Find(f => f.Name == linkRecIdFieldRef);
							if (lrid != null && Convert.ToString(lrid.Value).Length > 0)
							{
								continue;
							}
						}

						var linkTableMeta = Meta.Readonly.Get<ITableMetaData>(linkMeta.LinkTableRef, sessionContext);

						try
						{
							if (isLinkCategory)
							{
								var displayFieldRef = linkTableMeta.DisplayFieldRef;
								var linkRelationshipMeta = changeTableMeta.FindRelationshipByForeignKey(sessionContext, linkTableMeta,
									linkMeta.LinkIdFieldRef);
								// The display field is addressed from the master table through the
								// relationship, e.g. "[LinkTable.Tag]DisplayField".
								string newDisplayFieldRef = "[" + linkMeta.LinkTableRef + "." + linkRelationshipMeta.Tag + "]" + displayFieldRef;

								var newDisplayFieldResult = new LinkFieldController(sessionContext).GetLinkFieldSelectData(new LinkFieldSelectParams
								   {
									   linkFieldName = fieldRef,
									   controlFieldName = newDisplayFieldRef,
									   masterObjectRecId = objectId,
									   tableRef = objectType,
									   masterObjectValues = businessObject.CreateDataModelFromBusinessObject(sessionContext),
									   searchValue = (fieldValue ?? "").ToString(),
									   relatedTableFieldRefs = null
								   });
								// The selector returns JSON with a "rows" list and a
								// "metaData.fields" list whose entries map field names to row
								// keys.
								var gridData = JsonReadWrite.JsonObject.JsonToDictionary(newDisplayFieldResult.gridData);
								var rows = (List<object>)gridData["rows"];
								// Zero or several hits leave the change untouched, so an ambiguous
								// text is saved as typed.
								if (rows.Count == 1)
								{
									var metaData = (List<object>)((Dictionary<string, object>)gridData["metaData"])["fields"];
									var rowData = (Dictionary<string, object>)rows[0];

									string mappingIdFieldName = FindFieldNameInGridFields(metaData, linkTableMeta.PrimaryKeyFieldRef);
									AddSaveChange(change, linkMeta.LinkIdFieldRef, rowData[mappingIdFieldName]);
									AddSaveChange(change, linkMeta.LinkCategoryFieldRef, newDisplayFieldResult.categoryValue);
								}
							}
							else
							{
								// For an id field only the category is set; the id value itself is
								// kept as sent.
								AddSaveChange(change, linkMeta.LinkCategoryFieldRef, linkTableMeta.DesignerName);
							}
						}
						catch (Exception ex)
						{
							// Logged with application, field and table, then rethrown so the whole
							// save fails.
							MobileUtils.LogError($"{sessionContext.ApplicationID()}: Error processing link field {fieldMeta.FieldName} in {changeTableMeta.TableRef}.", ex, sessionContext);
							throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// For validated fields whose list stores a different field than it displays, replaces each
		/// original value, which arrives as the displayed text, with the stored value of the first
		/// list row whose display field equals it. Values with no match stay unchanged, and only
		/// OriginalValues are touched.
		/// </summary>
		private static void ProcessValidationListOriginalValues(List<SaveObjectChange> changes, SessionContext sessionContext)
		{
			foreach (var change in changes)
			{
				var tableMeta = Meta.Readonly.Get<ITableMetaData>(change.ObjectInfo.ObjectType, sessionContext);
				if (tableMeta.ValidatedFields != null)
				{
					foreach (var changedField in change.OriginalValues)
					{
						IValidatedFieldMetaData valueMeta;
						if (tableMeta.ValidatedFields.TryGetValue(changedField.Name, out valueMeta))
						{
							var listDef = Meta.Readonly.Get<IValidationListDefinition>(valueMeta.ValidatorRef, sessionContext);
							// Lists that store and display the same field need no translation.
							if (listDef.StoreValue.FieldRef != listDef.DisplayValue.FieldRef)
							{
								var sq = new ObjectQuery(sessionContext, false);
								using (var conn = new Connection(sessionContext))
								{
									sq.Connection = conn;

									var mt = sq.AddTable(listDef.TableRef);
									var fieldField = sq.AddField(mt.TableKey, listDef.StoreValue.FieldRef, null);
									// Only the first matching row is used; the connection is
									// disposed when the block ends.
									sq.AddWhere(r => r.tf[listDef.DisplayValue.FieldRef] == changedField.Value);
									foreach (var item in sq)
									{
										changedField.Value = item.of[fieldField].GetValue();
										break;
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the row key ("mapping") of the grid field whose "name" equals the field ref,
		/// ignoring case; a missing field raises ArgumentException.
		/// </summary>
		private static string FindFieldNameInGridFields(List<object> fields, string fieldRef)
		{
			foreach (var item in fields)
			{
				var itemDict = (Dictionary<string, object>)item;
				var itemName = (string)itemDict["name"];
				if (fieldRef.Equals(itemName, StringComparison.OrdinalIgnoreCase))
				{
					return (string)itemDict["mapping"];
				}
			}
			throw new ArgumentException("Field not found in list fields: " + fieldRef);
		}

		/// <summary>
		/// Converts JSON-style "/Date(ms)/" strings in Date, DateTime and Time fields to UTC
		/// DateTime values. E.g. "/Date(1000)/" gives 1000 ms, times 10000 is 10,000,000 ticks, so
		/// one second after the Unix epoch. A null list is ignored, only the first entry per field
		/// name is converted, and any text inside the parentheses that is not a plain integer makes
		/// Int64.Parse throw FormatException.
		/// </summary>
		private void ProcessDateFields(IEnumerable<Field> list, ITableMetaData tableMeta)
		{
			if (list == null)
			{
				return;
			}
			foreach (var kvp in tableMeta.Fields)
			{
				var fieldMeta = kvp.Value;
				if (fieldMeta.DataType == MetaDataDefinition.DBDataType.Date || fieldMeta.DataType == MetaDataDefinition.DBDataType.DateTime || fieldMeta.DataType == MetaDataDefinition.DBDataType.Time)
				{
					var field = list.FirstOrDefault(f => f.Name == fieldMeta.FieldName);
					if (field != null && field.Value is string)
					{
						string sValue = (string)field.Value;

						string prefix = @"/Date(";
						// Values that are not strings, or strings without this shape, are left as
						// they are.
						if (sValue.StartsWith(prefix) && sValue.EndsWith(")/"))
						{
							string tickString = sValue.Substring(prefix.Length, sValue.Length - prefix.Length - ")/".Length);

							var dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks((long)(Int64.Parse(tickString) * 10000));
							field.Value = dt;
						}
					}
				}
			}
		}

		/// <summary>
		/// Overwrites the value of the change's entry with the same field name, or appends a new
		/// entry when there is none.
		/// </summary>
		private void AddSaveChange(SaveObjectChange change, string fieldRef, object value)
		{
			var existingField = change.Values.Find((f) => f.Name == fieldRef);
			if (existingField == null)
			{
				existingField = new Field()
				{
					Name = fieldRef,
				};
				change.Values.Add(existingField);
			}
			var oldValue = existingField.Value;
			existingField.Value = value;
			var existingOriginalField = change.OriginalValues.Find((f) => f.Name == fieldRef);
			if (existingOriginalField == null)
			{
				existingOriginalField = new Field
				{
					Name = fieldRef,
					Value = oldValue
				};
			}
		}

		/// <summary>
		/// Creates a save item from a mobile save change
		/// </summary>
		private SaveDataItem CreateSaveItem(SaveObjectChange saveChange, SessionContext sessionContext)
		{
			// ObjectInfo is required; its absence raises ArgumentNullException before anything
			// else.
			var objInfo = saveChange.ObjectInfo ?? throw new ArgumentNullException(nameof(saveChange.ObjectInfo));
			string newAppId = null;
			// A client-side id gets a new record id generated for the application, which is also
			// written into the current data model as RecId.
			if (IsNewObjectId(objInfo.ObjectId))
			{
				newAppId = ODB.NewGuid(sessionContext.ApplicationID());
			}
			DataModel cdm = null;
			if (saveChange.CurrentData != null)
			{
				cdm = saveChange.CurrentData.CreateDataModelFromBusinessObject(sessionContext);
				// The model is expected to hold the object under the client id.
				if (newAppId != null)
				{
					cdm.Objects[objInfo.ObjectId].Values["RecId"] = newAppId;
				}
			}

			SaveDataItem clientSaveObject = new SaveDataItem()
			{
				op = EditOperatorToString(saveChange.Op),
				objectId = objInfo.ObjectId,
				objectType = objInfo.ObjectType,
				masterObjectId = objInfo.MasterObjectId,
				masterObjectType = objInfo.MasterObjectType,
				relationshipTag = objInfo.RelationshipTag,
				saveItemRel2Name = objInfo.Rel2Name,
				saveItemLinkDataRecID = objInfo.LinkDataRecId,
				values = saveChange.Values.GetValueDictionary(newAppId),
				originalValues = saveChange.OriginalValues.GetValueDictionary(newAppId),
				pureValues = saveChange.PureValues.GetValueDictionary(newAppId),
				currentData = cdm
			};

			return clientSaveObject;
		}

		/// <summary>
		/// Client-created ids start with "(newcli", as the template id "(newcli1)" does; a null id
		/// makes StartsWith throw.
		/// </summary>
		private static bool IsNewObjectId(string objectId)
		{
			return objectId.StartsWith("(newcli");
		}

		/// <summary>
		/// Create maps to "insert" and every other operator to its lower-case name, e.g. Update
		/// gives "update".
		/// </summary>
		private static string EditOperatorToString(EditOperator editOperator)
		{
			return editOperator == EditOperator.Create ? "insert" : editOperator.ToString().ToLower(); // SaveBatch's op of a new object
		}

		/// <summary>
		/// DO NOT CALL directly !!! Invoked from native mobile applications
		/// </summary>
		public object SendErrorReport(string deviceId, string deviceType, string osVersion, List<string> errorMessages)
		{
			var sessionContext = ValidateCookieAndGetContext();
			try
			{
				// The client address is used when an HTTP context exists; otherwise "Mobile" is
				// logged as the host.
				string remoteHost = "Mobile";
				if (HttpContext.Current!=null)
				{
					remoteHost = HttpContext.Current.Request.UserHostAddress;
				}
				// Each message is logged as its own error entry carrying the device id, type and
				// OS version.
				foreach (string error in errorMessages)
				{
					Exception exception = new Exception(error);
					_logger.LogError(SubSystemID.WEB_SERVICES, LoggingContext.FromSessionContext(sessionContext), exception, $"Device ID: {deviceId}\r\nDevice type: {deviceType}\r\nOS version: {osVersion}", remoteHost);
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
			return new object();
		}

		public object Logout(string sessionToken)
		{
			// Uses the token passed in rather than the cookie; a token that cannot be parsed or
			// validated faults before the try block.
			var sessionContext = GetContextFromSessionToken(sessionToken);
			try
			{
				global::SaaS.WebUI.Services.Session.Logout(sessionContext, true);
				return new object();
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		public SaaS.Mobile.Model.ServiceProxies.WorkspaceDataResult GetLinkFieldData2(string tableRef, string linkFieldRef, string fieldValue, string displayField, string gridName, long lastWorkspaceMetaSyncDateTicks, BusinessObject businessObject)
		{
			// Returns link-field picker rows for a search text together with the picker grid's
			// metadata. The rows come from an advanced search with the full-text value and no
			// conditions, with up to 100 rows per page preferred, and are sorted by the grid's
			// default sort field or else by the display field in ascending order.
			var sessionContext = ValidateCookieAndGetContext();
			try
			{
				var masterTableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
				var masterObjValues = businessObject.CreateDataModelFromBusinessObject(sessionContext);

				// The advanced search value is sent to the selector as JSON.
				var searchValue = new LinkFieldAdvancedSearchValue
				{
					fullTextSearch = fieldValue,
					conditions = new List<LinkFieldSelectAdvancedCondition>()
				};

				var newDisplayFieldResult = new LinkFieldController(sessionContext).GetLinkFieldSelectData(new LinkFieldSelectParams
				{
					linkFieldName = linkFieldRef,
					controlFieldName = displayField,
					masterObjectRecId = businessObject.RecId,
					tableRef = tableRef,
					masterObjectValues = masterObjValues,
					searchValue = JsonReadWrite.JsonObject.ObjectToJson(searchValue),
					relatedTableFieldRefs = null,
					linkFieldSelectMode = LinkFieldSelectMode.AdvancedSearch,
				}, gridName, preferableMaxPageSize: 100);
				string metaField = displayField;
				string metaRecord = null;
				// The display field is stripped of any related-table specifier, so it can be
				// matched against the grid's field list and used as the fallback sort field.
				RelatedTableSpecifier.TryParseIdentifier(ref metaField, out metaRecord);

				WorkspaceDataResult result = new WorkspaceDataResult();
				MobileMetadataCollector globalCollector = new MobileMetadataCollector(new DateTime(lastWorkspaceMetaSyncDateTicks));
				// Null when the grid is unchanged since the client's sync or is not a templated
				// list; in both cases no title field is set.
				var lig = CreateListMetadata(gridName, sessionContext, globalCollector) as TemplatedListMetadata;
				if (lig != null)
				{
					if (lig.Fields.Contains(metaField))
					{
						lig.TitleField = metaField;
					}
				}
				result.ModifiedWorkspaces = globalCollector.WorkspacesMeta;

				// The field must be a link field; this is checked after the selector has already
				// run, and an unknown field name throws from the indexer first.
				var fieldMeta = masterTableMeta.Fields[linkFieldRef];
				if (fieldMeta.Link == null)
				{
					throw new ArgumentNullException($"Field '{linkFieldRef}' is not a link field.");
				}
				var linkMeta = fieldMeta.Link;
				var linkTableMeta = Meta.Readonly.Get<ITableMetaData>(linkMeta.LinkTableRef, sessionContext);

				var boList = GetBusinessObjectsFromGridData(newDisplayFieldResult.gridData, linkTableMeta, masterTableMeta, sessionContext);

				var gridMetaData = Meta.Readonly.Get<IGridMetaData>(gridName, sessionContext);
				if (gridMetaData == null)
				{
					throw new MobileMetaDataNotFoundException("Grid", gridName);
				}
				ISortField sortField = null;
				// The first default sort field flagged Default is used.
				if (gridMetaData.DefaultSortFields != null)
				{
					sortField = gridMetaData.DefaultSortFields.FirstOrDefault(f => f.Default);
				}
				if (sortField == null)
				{
					sortField = new SortField()
					{ Field = new DisplayField { FieldRef = metaField }, Direction = global::MetaDataDefinition.OrderByDirection.Asc };
				}
				// Rows are sorted here by the raw field values, after the selector has returned
				// them.
				if (sortField.Direction == global::MetaDataDefinition.OrderByDirection.Asc)
				{
					boList = boList.OrderBy(bo => bo.GetValue(sortField.Field.FieldRef)).ToList();
				}
				else
				{
					boList = boList.OrderByDescending(bo => bo.GetValue(sortField.Field.FieldRef)).ToList();
				}
				result.Data = BusinessObjectRecordset.Create(boList);

				return result;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		/// <summary>
		/// Turns selector grid JSON into business objects of the link table. Row keys are
		/// translated to field names through the "mapping" to "name" pairs of the metadata fields,
		/// so every row key must appear there or the dictionary indexer throws.
		/// </summary>
		private List<BusinessObject> GetBusinessObjectsFromGridData(string jsonData, ITableMetaData linkTableMeta, ITableMetaData masterTableMeta,
			SessionContext context)
		{
			var data = JsonReadWrite.JsonObject.JsonToDictionary(jsonData);

			var rows = (List<object>)data["rows"];
			var metadataFields = (List<object>)((Dictionary<string, object>)data["metaData"])["fields"];
			var fieldsDictionary = new Dictionary<string, string>();
			foreach (var metaField in metadataFields)
			{
				var metaFieldDict = (Dictionary<string, object>)metaField;
				var mapping = (string)metaFieldDict["mapping"];
				var name = (string)metaFieldDict["name"];
				fieldsDictionary[mapping] = name;
			}

			var boList = new List<BusinessObject>(rows.Count);
			foreach (var rowObj in rows)
			{
				var rowDict = (Dictionary<string, object>)rowObj;
				var rowDictWithNames = new Dictionary<string, object>();
				foreach (KeyValuePair<string, object> kvp in rowDict)
				{
					var fieldName = fieldsDictionary[kvp.Key];
					rowDictWithNames.Add(fieldName, kvp.Value);
				}
				// The master table metadata and the link table's primary key are passed to the
				// builder, and the table ref is then set to the link table.
				var businessObject = MobileDataProvider.BuildBusinessObjectFromRecord(rowDictWithNames, masterTableMeta,
					linkTableMeta.PrimaryKeyFieldRef, context);
				businessObject.TableRef = linkTableMeta.TableRef;
				boList.Add(businessObject);
			}

			return boList;
		}

		public SaaS.Mobile.Model.ServiceProxies.SaveBusinessObjectResult DeleteObject(string tableRef, string objectId)
		{
			// Deletes a single object in its own transaction and returns an error message on
			// failure instead of throwing.
			var sessionContext = ValidateCookieAndGetContext();
			try
			{
				var result = new SaveBusinessObjectResult();

				// The transaction is disposed when the block ends, after the response has been
				// built.
				using (ObjectTransaction ot = new ObjectTransaction(sessionContext))
				{
					var szr = new SaveAndActionResponse();
					ot.AddDelete(tableRef, objectId);
					ObjectSave.ExecuteAndCommit(ot, szr.errors, new ExecuteAction());
					Func<string, IDictionary<string, object>> resultsGetter = (opId) => null;
					// The response is built with a results getter that yields null for every
					// operation, so only status and errors are filled.
					SaveBatch.BuildResponse(ot, resultsGetter, szr, null);

					// On failure the message comes from the error set, or from the status when
					// there is none, and falls back to "Unknown error" when both are empty.
					if (!szr.OK())
					{
						result.ErrorMessage = szr.errors != null ? GetSaveErrorMessageText(szr.errors) : szr.status;
						if (String.IsNullOrEmpty(result.ErrorMessage))
						{
							result.ErrorMessage = "Unknown error";
						}
					}
				}
				return result;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		public SaaS.Mobile.Model.ServiceProxies.SaveBusinessObjectResult GetObjectData(string objectId, string workspaceName, string relationshipName)
		{
			var sessionContext = ValidateCookieAndGetContext();
			try
			{
				// Finds the workspace layout by matching the tab title among the current role's
				// mobile workspaces; the first match wins.
				string layoutName = null;
				var roleWindows = Meta.Readonly.Get<IRoleWindowOptions>(sessionContext.CurrentRole(), sessionContext);
				if (roleWindows != null && roleWindows.MobileWorkspaces != null)
				{
					foreach (var workspaceConfig in roleWindows.MobileWorkspaces)
					{
						if (workspaceConfig.tabTitle == workspaceName)
						{
							ObjectWorkspace workspace = JsonReadWrite.JsonSerializer.Instance.Deserialize<ObjectWorkspace>(workspaceConfig.jsonConfig);
							layoutName = workspace.layout;
							break;
						}
					}
				}
				if (layoutName == null)
				{
					// A workspace not in the role raises InvalidOperationException, which is
					// logged and rethrown as a fault.
					throw new InvalidOperationException("Failed to get '" + workspaceName + "' workspace for the '" + sessionContext.CurrentRole() + "' role.");
				}

				// The form is resolved from the layout and the relationship name.
				var formName = MobileUtils.GetFormNameFromIdentifier(layoutName, relationshipName, sessionContext);

				return GetObjectDataInternal(objectId, layoutName, formName, null, sessionContext);
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		/// <summary>
		/// Loads one object for a form and never throws: any failure, including layout lookup, is
		/// returned as ErrorMessage with "Unknown error" as fallback, and it is not logged.
		/// </summary>
		private SaveBusinessObjectResult GetObjectDataInternal(string objectId, string layoutName, string formName, string defaultSearchId, SessionContext sessionContext)
		{
			SaveBusinessObjectResult result = new SaveBusinessObjectResult();
			List<string> recordIds = new List<string>() { objectId };
			try
			{
				List<BusinessObject> businessObjects;

				IFormViewMetaData formViewMetaData = null;
				string tableRef = null;
				string formViewLayoutName = null;
				bool layoutFound = false;
				// The layout path is used only when the layout's form view has the requested form
				// as its main form; otherwise the object is loaded by form name alone.
				if (!string.IsNullOrEmpty(layoutName))
				{
					MobileUtils.GetWorkspaceAndFormViewData2(layoutName, sessionContext, out formViewMetaData, out tableRef, out formViewLayoutName);
					if (formViewMetaData.MainFormName == formName)
					{
						layoutFound = true;
					}
				}

				if (layoutFound)
				{
					businessObjects = MobileDataProvider.GetObjects(formViewMetaData, tableRef, formViewLayoutName, defaultSearchId, sessionContext, recordIds);
				}
				else
				{
					businessObjects = MobileDataProvider.GetObjects(formName, recordIds, sessionContext);
				}

				// An empty result means the object was deleted or cannot be read, and is reported
				// as "Object no longer exists.".
				if (businessObjects.Count == 0)
				{
					result.ErrorMessage = "Object no longer exists.";
				}
				else
				{
					result.AffectedObject = businessObjects[0];
				}
			}
			catch (Exception ex)
			{
				result.ErrorMessage = ex.Message;
				if (string.IsNullOrEmpty(result.ErrorMessage))
				{
					result.ErrorMessage = "Unknown error";
				}
			}
			return result;
		}

		public SaaS.Mobile.Model.ServiceProxies.SaveBusinessObjectResult CreateObject(string layoutName, string relationshipName, BusinessObject masterObject)
		{
			var sessionContext = ValidateCookieAndGetContext();
			try
			{
				// Errors while building the template are returned as ErrorMessage, not as a fault.
				var result = new SaveBusinessObjectResult();

				try
				{
					string tableRef;
					string relationshipTag;
					string formName = MobileUtils.GetFormNameFromIdentifier(layoutName, relationshipName, sessionContext, out tableRef,
						out relationshipTag);
					result.AffectedObject = GetTemplateForNewObject(formName, tableRef, relationshipTag, masterObject, sessionContext);
					// Currency values are flattened to plain numbers before the object is sent to
					// the client.
					ConvertCurrencyToNumber(result.AffectedObject);
				}
				catch (Exception ex)
				{
					result.ErrorMessage = ex.Message;
					if (string.IsNullOrEmpty(result.ErrorMessage))
					{
						result.ErrorMessage = "Unknown error";
					}
				}
				return result;
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
		}

		/// <summary>
		/// Stores the device's push notification token through UpdateDevicePushNotificationToken,
		/// logging and rethrowing failures.
		/// </summary>
		private object Register(SaaS.Mobile.Model.ServiceProxies.MobileDeviceInformation deviceInfo, SessionContext sessionContext)
		{
			try
			{
				UpdateDevicePushNotificationToken(deviceInfo, sessionContext);
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
			return new object();
		}

		public object RegisterForPushNotification(SaaS.Mobile.Model.ServiceProxies.MobileDeviceInformation deviceInfo)
		{
			// The cookie is tried first; only when no session cookie is sent does the token in the
			// device information decide, and a cookie that is present but rejected raises a fault
			// without falling back to the token.
			var sessionContext = GetContextFromCookie();
			if (sessionContext == null)
			{
				sessionContext = GetContextFromSessionToken(deviceInfo.SessionToken);
			}
			return Register(deviceInfo, sessionContext);
		}

		/// <summary>
		/// Sets the owner and profile link to the login id, Owner_Valid to the employee record id,
		/// and the modification time to the current UTC time.
		/// </summary>
		private static void AddDeviceCommonFields(ObjectInsertUpdate query, string loginId, string employeeRecId)
		{
			query.SetValue("ProfileLinkID", loginId);
			query.SetValue("Owner", loginId);
			query.SetValue("Owner_Valid", employeeRecId);
			query.SetValue("LastModDateTime", DateTime.UtcNow);
		}

		/// <summary>
		/// Replaces each Currency value with its numeric Value, dropping the currency code.
		/// </summary>
		private static void ConvertCurrencyToNumber(BusinessObject obj)
		{
			foreach (var field in obj.Fields)
			{
				if (field.Value is Currency)
				{
					field.Value = ((Currency)field.Value).Value;
				}
			}
		}

		/// <summary>
		/// A missing or blank session cookie gives a 551 fault; a cookie that fails validation
		/// raises the faults of GetContextFromSessionToken.
		/// </summary>
		private SessionContext ValidateCookieAndGetContext()
		{
			var sessionContext = GetContextFromCookie();
			if (sessionContext == null)
			{
				throw new System.ServiceModel.Web.WebFaultException((System.Net.HttpStatusCode)SessionExpiredStatusCode);
			}
			return sessionContext;
		}

		/// <summary>
		/// Returns null only when the session id cookie is missing or blank; otherwise the cookie
		/// value is validated as a session token.
		/// </summary>
		private SessionContext GetContextFromCookie()
		{
			var sessionIdCookieDataLayer = DataLayer.CookieController.GetCookie(ContextConverter.Convert(HttpContext.Current).Request.Cookies,
				ContextConst.SidCookie);

			var sessionIdCookie = ContextConverter.Convert(sessionIdCookieDataLayer);

			if (sessionIdCookie == null || string.IsNullOrWhiteSpace(sessionIdCookie.Value))
			{
				return null;
			}
			else
			{
				return GetContextFromSessionToken(sessionIdCookie.Value);
			}
		}

		/// <summary>
		/// Turns a session token into a session context, mapping failures to status codes. A token
		/// that cannot be parsed sets 551 on the outgoing response, is logged as an error and
		/// raises HttpException. A validation failure is logged as a warning and raises
		/// WebFaultException with 551 or 552. Other exceptions, such as the one GetContext raises
		/// when no session info is found, pass through unchanged.
		/// </summary>
		private SessionContext GetContextFromSessionToken(string sessionToken)
		{
			var httpContext = ContextConverter.Convert(HttpContext.Current);

			// The parse check runs before any session lookup.
			if (SessionKey.Parse(sessionToken) == null)
			{
				System.ServiceModel.Web.WebOperationContext ctx = System.ServiceModel.Web.WebOperationContext.Current;

				ctx.OutgoingResponse.StatusCode = (System.Net.HttpStatusCode)SessionExpiredStatusCode;
				const string reason = "Token not present in Request Headers";
				var httpEx = new HttpException(SessionExpiredStatusCode, reason);

				_logger.LogError(SubSystemID.WEB_SERVICES, LoggingContext.FromHttpContext(httpContext), httpEx,
					$"ViewData.GetContextFromSessionToken returning HTTP Error {ctx.OutgoingResponse.StatusCode}; Reason: {reason}", null);

				throw httpEx;
			}

			try
			{
				return GetContext(sessionToken);
			}
			catch (DataLayer.Security.ValidateSessionException ex)
			{
				int httpErrCode;
				// These four reasons mean the client must sign in again (551); any other reason is
				// treated as a rejection (552).
				if (ex.ExceptionReason == global::DataLayer.Security.AuthenticationStatus.NotLoggedIn ||
					ex.ExceptionReason == global::DataLayer.Security.AuthenticationStatus.NotFoundSessionObject ||
					ex.ExceptionReason == global::DataLayer.Security.AuthenticationStatus.InvalidSession ||
					ex.ExceptionReason == global::DataLayer.Security.AuthenticationStatus.Expired
					)
				{
					httpErrCode = SessionExpiredStatusCode;
				}
				else
				{
					httpErrCode = SessionRejectedStatusCode;
				}

				_logger.LogWarn(SubSystemID.WEB_SERVICES, LoggingContext.FromHttpContext(httpContext), ex, $"ViewData.GetContextFromSessionToken caught a ValidateSessionException; reason is {ex.ExceptionReason.ToString()}.");

				throw new System.ServiceModel.Web.WebFaultException((System.Net.HttpStatusCode)httpErrCode);
			}
		}

		private SessionContext GetContext(string sessionKey)
		{
			// Validates the session through the management instance with these fixed arguments.
			var sessionInfo = Management.ManagementInstance.ValidateSession(sessionKey, true, null);
			if (sessionInfo == null)
			{
				// A null result raises HttpException with a localized message.
				throw new HttpException(SaaS.WebUI.S._S("Role is not assigned to Your session !", ContextConverter.Convert(HttpContext.Current)));
			}

			var httpContext = ContextConverter.Convert(HttpContext.Current);
			var sessionContext = new SessionContext(sessionInfo, httpContext);
			return sessionContext;
		}
	}
}
