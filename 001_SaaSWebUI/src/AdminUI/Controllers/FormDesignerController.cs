/*
 * Gathers form-designer metadata through Meta.Readonly: single payloads tagged with their kind,
 * the forms and grids that a layout's form view shows, panel lists for a table, and the
 * relationships a form view can follow from a table. Expression properties on forms, controls and
 * child panels are replaced in place with DesignerExpressionMetaData wrappers built from the
 * session context, so the metadata objects that are read are changed by these calls. Relationship
 * discovery passes one skip list through the table, its composite contracts, its Rel2 entries and,
 * for group members, the group base table, so each relationship key is reported once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using DataLayer;
using DataLayer.Designers;
using DataLayer.Modularization;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ObjectType = MetaDataDefinition.Revisions.R1.ObjectType;

namespace SaaS.WebUI.AdminUI.Controllers
{
	public partial class FormDesignerController
	{
		/// <summary>
		/// Flattened view of a table used as the TableBrief payload; ToDictionary builds new
		/// dictionaries, but their entries are the same field metadata objects the table holds.
		/// </summary>
		public class TableBrief
		{
			public string                           TableRef;
			public string                           DisplayName;
			public Dictionary<string, IFieldMetaData>          Fields;
			public Dictionary<string, IValidatedFieldMetaData> ValidatedFields;
		}
		
		/// <summary>
		/// Returns a Tuple of payload and requested type, so the caller can tell how to read the
		/// untyped payload without inspecting it.
		/// </summary>
		public static object GetMetaData(string name, FormViewPayloadType type, ISessionContext sessionContext)
		{
			// Stays null for any enum value that no case handles, and that null is still returned
			// inside the tuple.
			object payload = null;
			switch (type)
			{
				case FormViewPayloadType.Form:
					payload = Meta.Readonly.Get<IFormMetaData>(name, sessionContext, null);
					break;
				case FormViewPayloadType.Grid:
					payload = Meta.Readonly.Get<IGridMetaData>(name, sessionContext, null);
					break;
				case FormViewPayloadType.TableBrief:
					ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(name, sessionContext, null);
					// Only the reference, display name and the two field maps are carried over;
					// the rest of the table metadata is left out of this payload.
					payload = new TableBrief
					{
						TableRef = table.TableRef,
						DisplayName = table.DisplayName,
						Fields = table.Fields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
						ValidatedFields = table.ValidatedFields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
					};
					break;
				case FormViewPayloadType.Panel:
				case FormViewPayloadType.Control:
					// Panel and Control requests fail loudly here rather than returning a tuple
					// with a null payload.
					throw new NotImplementedException();
			}

			return Tuple.Create(payload, type);
		}

		// add required grid and form metadata
		public static void FillInChildPanels(string formViewName, string layoutName , List<FormMetaData> forms, List<IGridMetaData> grids, bool firstsOnly, ISessionContext sessionContext)
		{
			// The view is found by exact name and cast explicitly, so the matching view must be a
			// FormViewMetaData or the cast throws.
			ILayoutMetaData layout = Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext);
			FormViewMetaData formViewMetaData = (FormViewMetaData) layout.Views.FirstOrDefault(v => v.Name == formViewName);
			// An unknown view name leaves both lists unchanged.
			if (formViewMetaData == null) return;
			
			// The main form goes in first, so the forms list runs main form, then each child
			// panel's forms in panel order, appended after whatever the caller already put there.
			if (!string.IsNullOrEmpty(formViewMetaData.MainFormName))
			{
				FormMetaData formMeta = Meta.Readonly.Get<FormMetaData>(formViewMetaData.MainFormName, sessionContext);
				ProcessExpressions(formMeta, sessionContext);
				forms.Add(formMeta);
			}
			
			// Each child panel contributes its grid, then its forms, then has its own conditions
			// wrapped in place on the layout's panel object.
			foreach (FormViewChildPanelMetaData childPanel in formViewMetaData.ChildPanels)
			{
				// 1. Filling IGridMetaData
				if (!string.IsNullOrEmpty(childPanel.GridName))
					grids.Add(Meta.Readonly.Get<IGridMetaData>(childPanel.GridName, sessionContext));

				// 2. Filling FormMetaData
				if (childPanel.MainForms != null)
				{
					// Each item's Value is used as a form name; nothing removes repeats, so a form
					// named in two panels is added twice.
					foreach (var formListItem in childPanel.MainForms)
					{
						FormMetaData formMeta = Meta.Readonly.Get<FormMetaData>(formListItem.Value, sessionContext);
						ProcessExpressions(formMeta, sessionContext);
						forms.Add(formMeta);
					}
				}

				// 3. Conditions
				if (childPanel.HiddenExpression != null)
					childPanel.HiddenExpression = new DesignerExpressionMetaData(childPanel.HiddenExpression, sessionContext);
				// Only non-null conditions are wrapped; a panel without a search or grid filter
				// condition keeps null.
				if (childPanel.SearchCondition != null)
					childPanel.SearchCondition = new DesignerExpressionMetaData(childPanel.SearchCondition, sessionContext);
				if (childPanel.GridFilterCondition != null)
					childPanel.GridFilterCondition = new DesignerExpressionMetaData(childPanel.GridFilterCondition, sessionContext);
				
				// The break comes after the first panel is fully processed: with three child
				// panels and firstsOnly set, only the first panel's grid, forms and conditions are
				// handled.
				if (firstsOnly) break; // if only one layer needed
			}
		}

		/// <summary>
		/// Walks a form and swaps every non-null expression it knows about for a
		/// DesignerExpressionMetaData built with the context; null expressions stay null and
		/// nothing is returned, since the form is changed in place.
		/// </summary>
		public static void ProcessExpressions(FormMetaData formMeta, ISessionContext context)
		{
			if (formMeta.FormStyleExpression != null)
				formMeta.FormStyleExpression = new DesignerExpressionMetaData(formMeta.FormStyleExpression, context);
			if (formMeta.DefaultControlStyleExpression != null)
				formMeta.DefaultControlStyleExpression = new DesignerExpressionMetaData(formMeta.DefaultControlStyleExpression, context);
			if (formMeta.DefaultControlLabelStyleExpression != null)
				formMeta.DefaultControlLabelStyleExpression = new DesignerExpressionMetaData(formMeta.DefaultControlLabelStyleExpression, context);

			// Only property values of each control are reassigned, not the Controls dictionary
			// itself, so changing them during the loop is allowed.
			foreach (var controlMeta in formMeta.Controls)
			{
				//Base FormControlMetaData
				if (controlMeta.Value != null)
				{
					// These four expressions exist on every control and are wrapped before any
					// type-specific handling.
					if (controlMeta.Value.DisabledExpression != null)
						controlMeta.Value.DisabledExpression = new DesignerExpressionMetaData(controlMeta.Value.DisabledExpression, context);
					if (controlMeta.Value.LabelStyleExpression != null)
						controlMeta.Value.LabelStyleExpression = new DesignerExpressionMetaData(controlMeta.Value.LabelStyleExpression, context);
					if (controlMeta.Value.StyleExpression != null)
						controlMeta.Value.StyleExpression = new DesignerExpressionMetaData(controlMeta.Value.StyleExpression, context);
					if (controlMeta.Value.VisibleExpression != null)
						controlMeta.Value.VisibleExpression = new DesignerExpressionMetaData(controlMeta.Value.VisibleExpression, context);
					
					//specific controls
					
					//FormLinkFieldControlMetaData:FormLinkFieldOnConditionControlMetaData
					if (controlMeta.Value as FormLinkFieldOnConditionControlMetaData != null)
					{
						// The type checks below are separate ifs, not an else chain, so a control
						// whose type passes more than one check is handled by each matching block.
						FormLinkFieldOnConditionControlMetaData controlMetaDenormalizing = (FormLinkFieldOnConditionControlMetaData) controlMeta.Value;
						if (controlMetaDenormalizing.ConditionExpression != null)
							controlMetaDenormalizing.ConditionExpression = new DesignerExpressionMetaData(controlMetaDenormalizing.ConditionExpression, context);
						if (controlMetaDenormalizing.SearchCondition != null)
							controlMetaDenormalizing.SearchCondition = new DesignerExpressionMetaData(controlMetaDenormalizing.SearchCondition, context);
					}
					
					//FormLinkFieldControlMetaData
					if (controlMeta.Value as FormLinkFieldControlMetaData != null)
					{
						FormLinkFieldControlMetaData controlMetaNormalizingWithCondition = (FormLinkFieldControlMetaData) controlMeta.Value;
						if (controlMetaNormalizingWithCondition.SearchCondition != null)
							controlMetaNormalizingWithCondition.SearchCondition = new DesignerExpressionMetaData(controlMetaNormalizingWithCondition.SearchCondition, context);
						if (controlMetaNormalizingWithCondition.ConditionExpression != null)
							controlMetaNormalizingWithCondition.ConditionExpression = new DesignerExpressionMetaData(controlMetaNormalizingWithCondition.ConditionExpression, context);
					}
					
					//FormExpressionControlMetaData
					if (controlMeta.Value as FormExpressionControlMetaData != null)
					{
						FormExpressionControlMetaData controlMetaExpression = (FormExpressionControlMetaData) controlMeta.Value;
						if (controlMetaExpression.ValueExpression != null)
							controlMetaExpression.ValueExpression = new DesignerExpressionMetaData(controlMetaExpression.ValueExpression, context);
					}
						
					//FormLabelControlMetaData
					if (controlMeta.Value as FormLabelControlMetaData != null)
					{
						FormLabelControlMetaData controlMetaLabel = (FormLabelControlMetaData) controlMeta.Value;
						if (controlMetaLabel.LabelExpression != null)
							controlMetaLabel.LabelExpression = new DesignerExpressionMetaData(controlMetaLabel.LabelExpression, context);
					}
					
					//FormURLButtonControlMetaData
					if (controlMeta.Value as FormURLButtonControlMetaData != null)
					{
						FormURLButtonControlMetaData controlMetaButton = (FormURLButtonControlMetaData) controlMeta.Value;
						if (controlMetaButton.ActionURLExpression != null)
							controlMetaButton.ActionURLExpression = new DesignerExpressionMetaData(controlMetaButton.ActionURLExpression, context);
					}
					
					//FormPictureControlMetaData
					if (controlMeta.Value as FormPictureControlMetaData != null)
					{
						FormPictureControlMetaData controlMetaPicture = (FormPictureControlMetaData) controlMeta.Value;
						if (controlMetaPicture.PictureExpression != null)
							controlMetaPicture.PictureExpression = new DesignerExpressionMetaData(controlMetaPicture.PictureExpression, context);
					}
					
					//FormButtonControlMetaData
					if (controlMeta.Value as FormButtonControlMetaData != null)
					{
						FormButtonControlMetaData controlMetaButton = (FormButtonControlMetaData) controlMeta.Value;
						if (controlMetaButton.PictureExpression != null)
							controlMetaButton.PictureExpression = new DesignerExpressionMetaData(controlMetaButton.PictureExpression, context);
					}
					
					//FormProgressBarControlMetaData
					if (controlMeta.Value as FormProgressBarControlMetaData != null)
					{
						FormProgressBarControlMetaData controlMetaProgressBar = (FormProgressBarControlMetaData) controlMeta.Value;
						// Each progress bar expression is checked and wrapped on its own; any left
						// null stays null.
						if (controlMetaProgressBar.ProgressBar.BreachDateTimeExpression != null)
							controlMetaProgressBar.ProgressBar.BreachDateTimeExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.BreachDateTimeExpression, context);
						if (controlMetaProgressBar.ProgressBar.BreachPassedExpression != null)
							controlMetaProgressBar.ProgressBar.BreachPassedExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.BreachPassedExpression, context);
						if (controlMetaProgressBar.ProgressBar.cellColorExpression != null)
							controlMetaProgressBar.ProgressBar.cellColorExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.cellColorExpression, context);
						if (controlMetaProgressBar.ProgressBar.cellsFilledExpression != null)
							controlMetaProgressBar.ProgressBar.cellsFilledExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.cellsFilledExpression, context);
						if (controlMetaProgressBar.ProgressBar.cellsTotalExpression != null)
							controlMetaProgressBar.ProgressBar.cellsTotalExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.cellsTotalExpression, context);
						if (controlMetaProgressBar.ProgressBar.ClockStateExpression != null)
							controlMetaProgressBar.ProgressBar.ClockStateExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.ClockStateExpression, context);
						if (controlMetaProgressBar.ProgressBar.CreatedDateTimeExpression != null)
							controlMetaProgressBar.ProgressBar.CreatedDateTimeExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.CreatedDateTimeExpression, context);
						if (controlMetaProgressBar.ProgressBar.L1DateTimeExpression != null)
							controlMetaProgressBar.ProgressBar.L1DateTimeExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.L1DateTimeExpression, context);
						if (controlMetaProgressBar.ProgressBar.L1OnExpression != null)
							controlMetaProgressBar.ProgressBar.L1OnExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.L1OnExpression, context);
						if (controlMetaProgressBar.ProgressBar.L1PassedExpression != null)
							controlMetaProgressBar.ProgressBar.L1PassedExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.L1PassedExpression, context);
						if (controlMetaProgressBar.ProgressBar.L2DateTimeExpression != null)
							controlMetaProgressBar.ProgressBar.L2DateTimeExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.L2DateTimeExpression, context);
						if (controlMetaProgressBar.ProgressBar.L2OnExpression != null)
							controlMetaProgressBar.ProgressBar.L2OnExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.L2OnExpression, context);
						if (controlMetaProgressBar.ProgressBar.L2PassedExpression != null)
							controlMetaProgressBar.ProgressBar.L2PassedExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.L2PassedExpression, context);
						if (controlMetaProgressBar.ProgressBar.L3DateTimeExpression != null)
							controlMetaProgressBar.ProgressBar.L3DateTimeExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.L3DateTimeExpression, context);
						if (controlMetaProgressBar.ProgressBar.L3PassedExpression != null)
							controlMetaProgressBar.ProgressBar.L3PassedExpression = new DesignerExpressionMetaData(controlMetaProgressBar.ProgressBar.L3PassedExpression, context);
					}
					
					//FormSPackageSelectorControlMetaData
					if (controlMeta.Value as SPackageSelectorControlMetaData != null)
					{
						// Owner and package expressions of the package selector are wrapped
						// independently.
						SPackageSelectorControlMetaData controlMetaScriptPackageSelector = (SPackageSelectorControlMetaData) controlMeta.Value;
						if (controlMetaScriptPackageSelector.OwnerExpression != null)
							controlMetaScriptPackageSelector.OwnerExpression = new DesignerExpressionMetaData(controlMetaScriptPackageSelector.OwnerExpression, context);
						if (controlMetaScriptPackageSelector.PackageExpression != null)
							controlMetaScriptPackageSelector.PackageExpression = new DesignerExpressionMetaData(controlMetaScriptPackageSelector.PackageExpression, context);
					}
				} // if control != null

				//Flex List controls
				if (controlMeta.Value as FormFlexListControlControlMetaData != null)
				{
					// Placed outside the null check, but the as cast gives null for a null
					// control, so such entries skip this block too.
					var flexListControl = (FormFlexListControlControlMetaData)controlMeta.Value;
					// Both the settings and their template map may be missing; then the control
					// has nothing to wrap.
					if (flexListControl.FlexListSettings != null && flexListControl.FlexListSettings.TemplatesConfigurations != null)
					{
						foreach (var templateConfiguration in flexListControl.FlexListSettings.TemplatesConfigurations)
						{
							// Each template is tested against both the chat and the mail template
							// types, and each match has its highlight expression wrapped.
							var chatMailStyle = templateConfiguration.Value as FlexControlChatMessageTemplate;
							if (chatMailStyle != null)
							{
								if (chatMailStyle.highlightExpression != null)
								{
									chatMailStyle.highlightExpression = new DesignerExpressionMetaData(chatMailStyle.highlightExpression, context);
								}
							}
							var emailStyle = templateConfiguration.Value as FlexControlMailMessageTemplate;
							if (emailStyle != null)
							{
								if (emailStyle.highlightExpression != null)
								{
									emailStyle.highlightExpression = new DesignerExpressionMetaData(emailStyle.highlightExpression, context);
								}
							}
						}
					}
				}
			} // for each control
		}

		//=== This section used for FormEditor
		public static IEnumerable<UIPanel> GetDirectPanels(string tableRef, ISessionContext sessionContext)
		{
			// For a group member the group base table's ref is added, so panels defined on the
			// base table are listed along with the table's own.
			List<string> tableRefs = new List<string> { tableRef };
			ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
			
			if (tableMetaData.IsGroupMember())
				tableRefs.Add(tableMetaData.GroupBaseTableRef());

			// Both queries filter on t.TableRef being one of the collected refs; forms are read as
			// IFormMetaData and used through their brief interface.
			IEnumerable<IFormMetaDataBreif> forms = Meta.Readonly.GetAll<IFormMetaData>(sessionContext,
				r => SQLFunctions.In(r.tf["t.TableRef"], tableRefs));
			IEnumerable<IGridMetaDataBrief> grids = Meta.Readonly.GetAll<IGridMetaDataBrief>(sessionContext,
				r => SQLFunctions.In(r.tf["t.TableRef"], tableRefs));

			// Passing tableRef makes every panel report the requested table, even one defined on
			// the base table: a base-table grid still shows the member table's ref.
			return GetPanels(forms, grids, tableRef);
		}

		/// <summary>
		/// Forms come first, then grids; the name doubles as display name, and a null tableRef lets
		/// each panel keep the table ref of its own record.
		/// </summary>
		public static IEnumerable<UIPanel> GetPanels(IEnumerable<IFormMetaDataBreif> forms, IEnumerable<IGridMetaDataBrief> grids, string tableRef = null)
		{
			List<UIPanel> result = new List<UIPanel>();

			foreach (IFormMetaDataBreif form in forms)
				result.Add(new UIPanel
				{
					DisplayName = form.Name,
					TableRef = tableRef ?? form.TableRef,
					Name = form.Name,
					IsGrid = false,
					LastModified = form.LastModified,
				});

			foreach (IGridMetaDataBrief grid in grids)
				result.Add(new UIPanel
				{
					DisplayName = grid.Name,
					TableRef = tableRef ?? grid.TableRef,
					Name = grid.Name,
					IsGrid = true,
					LastModified = grid.LastModified,
				});

			return result;
		}

		/// <summary>
		/// The list starts with a synthetic "&lt;This&gt;" entry of cardinality One for the table
		/// itself, then its reachable relationships, then those of the group base table for group
		/// members.
		/// </summary>
		public static List<RelationshipBrief> GetChildObjectsForFormViewRelationshipsEditor(string tableRef, ISessionContext sessionContext)
		{
			List<RelationshipBrief> result = new List<RelationshipBrief>();
			// Shared by both calls below, so a key already found on the table is not repeated from
			// the base table.
			List<string> skip = new List<string>();
			ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
			result.Add(new RelationshipBrief
			{
				relName = table.TableRef + ".<This>",
				relDisplayName = "To Itself",
				relDesignerName = "To Itself",
				tableRef = table.TableRef,
				tableDesignerName = table.DesignerName,
				cardinality = "One",
				isRel2 = false,
			});
			result.AddRange(GetChildObjectsForFormViewRelationshipsEditor(table, skip, sessionContext));
			if (table.IsGroupMember())
			{
				ITableMetaData baseTable = Meta.Readonly.Get<ITableMetaData>(table.GetGroupTableRef(), sessionContext);
				result.AddRange(GetChildObjectsForFormViewRelationshipsEditor(baseTable, skip, sessionContext));
			}

			return result;
		}

		/// <summary>
		/// Keeps only related items that also appear among the available ones, matched by name and
		/// table ref; unlike the public overload it leaves LastModified unset.
		/// </summary>
		static IEnumerable<UIPanel> GetPanels(IEnumerable<IFormMetaDataBreif> relatedForms, IEnumerable<IFormMetaDataBreif> availableForms, IEnumerable<IGridMetaDataBrief> relatedGrids, IEnumerable<IGridMetaDataBrief> availableGrids)
		{
			List<UIPanel> result = new List<UIPanel>();
			foreach (IFormMetaDataBreif form in relatedForms)
			{
				if (availableForms.Any(r => r.Name == form.Name && r.TableRef.Equals(form.TableRef)))
					result.Add(new UIPanel
					{
						DisplayName = form.Name,
						TableRef = form.TableRef,
						Name = form.Name,
						IsGrid = false,
					});
			}

			foreach (IGridMetaDataBrief grid in relatedGrids)
			{
				if (availableGrids.Any(r => r.Name == grid.Name && r.TableRef.Equals(grid.TableRef)))
					result.Add(new UIPanel
					{
						DisplayName = grid.Name,
						TableRef = grid.TableRef,
						Name = grid.Name,
						IsGrid = true,
					});
			}

			return result;
		}
		
		/// <summary>
		/// Returns a relationship only when exactly one candidate remains; none or several give
		/// null.
		/// </summary>
		static RelationshipBrief GetRelationshipIfSingle(string childTableRef, string parentTableRef, ISessionContext sessionContext)
		{
			IEnumerable<RelationshipBrief> tref1RelationNames = GetChildObjectsForFormViewRelationshipsEditor(parentTableRef, childTableRef, sessionContext);
			// The sequence is a deferred query, so Count and ElementAt each run the relationship
			// lookup again.
			if (tref1RelationNames.Count() == 1)
				return tref1RelationNames.ElementAt(0);            

			return null;
		}
		
		/// <summary>
		/// Narrows the parent's relationships to those reaching the child table and prefers
		/// commonly used ones: with three candidates of which one is commonly used, only that one
		/// is returned, so the caller sees a single match.
		/// </summary>
		static IEnumerable<RelationshipBrief> GetChildObjectsForFormViewRelationshipsEditor(string parentTableRef, string childTableRef, ISessionContext sessionContext)
		{
			IEnumerable<RelationshipBrief> relationships = GetChildObjectsForFormViewRelationshipsEditor(parentTableRef, sessionContext)
				.Where(x => x.tableRef.Equals(childTableRef));

			IEnumerable<RelationshipBrief> relationshipsCommonlyUsed = relationships.Where(x => x.isCommonlyUsed);
			if (relationshipsCommonlyUsed.Any())
				return relationshipsCommonlyUsed;

			return relationships;
		}

		/// <summary>
		/// Order of results: the table's own relationships, then those of each composite contract,
		/// then Rel2 entries, all sharing the caller's skip list.
		/// </summary>
		static List<RelationshipBrief> GetChildObjectsForFormViewRelationshipsEditor(ITableMetaData table, List<string> skip, ISessionContext sessionContext)
		{
			List<RelationshipBrief> result = new List<RelationshipBrief>();
			AddTableRelationships(table, skip, result, sessionContext);

			foreach (string contract in table.CompositeContracts)
				AddTableRelationships(Meta.Readonly.Get<ITableMetaData>(contract, sessionContext), skip, result, sessionContext);


			// Rel2 may be absent, in which case only regular relationships are returned.
			if (table.Rel2 != null)
			{
				foreach (KeyValuePair<string, IRel2MetaData> rel in table.Rel2)
				{
					ITableMetaData otherTable = Meta.Readonly.Get<ITableMetaData>(rel.Value.TableRefThere, sessionContext);
					// A Rel2 entry is listed only when its far table resolves, its key was not
					// seen before, and the module filter does not disable that table.
					if (otherTable != null
						&& !skip.Contains(rel.Key)
						&& !ModuleMetaDataFilter.Instance.IsDisabledObject(otherTable.TableRef, sessionContext))
					{
						result.Add(new RelationshipBrief
						{
							relName = rel.Key,
							relDesignerName = rel.Key,
							relDisplayName = rel.Key,
							tableRef = rel.Value.TableRefThere,
							tableDesignerName = otherTable.DesignerName,
							cardinality = rel.Value.ThereCardinality.ToString(),
							isRel2 = true,
						});
						// Recording the key stops a later table in the same discovery from listing
						// it again.
						skip.Add(rel.Key);
					}
				}
			}

			return result;
		}

		static void AddTableRelationships(ITableMetaData table, List<string> skip, List<RelationshipBrief> result, ISessionContext sessionContext)
		{
			// Keys are read as word characters ending in '#', an optional table part, a dot and a
			// relation name; for a key shaped X#Y.R the groups are "X#", "Y" and "R". Keys that do
			// not match are skipped.
			Regex relationNameRegex = new Regex(@"(\w+#)(\w*)\.(\w*)");

			foreach (var relationship in table.Relationships)
			{
				Match m = relationNameRegex.Match(relationship.Key);
				if (m.Success)
				{
					// Joining the first two groups rebuilds the far table ref; for X#Y.R that is
					// "X#Y".
					string tableRef1 = m.Groups[1].Value + m.Groups[2].Value;
					ITableMetaData otherTable = Meta.Readonly.Get<ITableMetaData>(tableRef1, sessionContext);
					string relationshipLabel = relationship.Value.DesignerName;
					// Extension table relationships get the table's display name as a prefix so
					// they can be told apart in the designer.
					if (table.ObjectType == ObjectType.ExtensionTable)
					{
						relationshipLabel = table.DisplayName + "." + relationshipLabel;
					}

					// When the table part is empty the rebuilt ref is only the prefix, and if that
					// does not resolve no direct entry is added; the expansion below still runs.
					if (otherTable != null
						&& !ModuleMetaDataFilter.Instance.IsDisabledObject(otherTable.TableRef, sessionContext)
						&& !skip.Contains(relationship.Key))
                    {
						result.Add(new RelationshipBrief
							{
								relName = relationship.Key,
								relDesignerName = relationshipLabel,
								relDisplayName = relationship.Value.DisplayName,
								tableRef = otherTable.TableRef,
								tableDesignerName = otherTable.DesignerName,
								cardinality = relationship.Value.ThereCardinality.ToString(),
								isRel2 = false,
								isCommonlyUsed = relationship.Value.IsCommonlyUsed,
							});
						// The key goes into skip only after a successful add, so a key rejected
						// here can still be listed from another table.
						skip.Add(relationship.Key);
					}

					// An empty table part means the relationship applies to every table sharing
					// the prefix: key X#.R with tables X#A and X#B yields X#A.R and X#B.R.
					if (string.IsNullOrWhiteSpace(m.Groups[2].Value))
					{
						string key = m.Groups[3].Value;
						// The length test excludes a table whose ref is exactly the prefix; the
						// full brief list is read again for each such relationship.
						IEnumerable<ITableMetaDataBrief> rels = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(sessionContext)
							.Where(brief => brief.TableRef.StartsWith(m.Groups[1].Value, StringComparison.Ordinal)
							&& brief.TableRef.Length > m.Groups[1].Value.Length);
						foreach (ITableMetaDataBrief brief in rels)
						{
							// Expanded names are checked against skip and the module filter one by
							// one, so disabled or already listed tables are left out.
							if (!skip.Contains(brief.TableRef + "." + key) &&
								!ModuleMetaDataFilter.Instance.IsDisabledObject(brief.TableRef, sessionContext))
							{
								result.Add(new RelationshipBrief
								{
									relName = brief.TableRef + "." + key,
									relDesignerName = relationship.Value.DesignerName,
									relDisplayName = relationship.Value.DisplayName,
									baseTableRef = relationship.Key.TableRefFromRelationshipKey(),
									tableRef = brief.TableRef,
									tableDesignerName = brief.DesignerName,
									cardinality = relationship.Value.ThereCardinality.ToString(),
									isRel2 = false,
									isCommonlyUsed = relationship.Value.IsCommonlyUsed,
								});
								skip.Add(brief.TableRef + "." + key);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Replaces any earlier map with one from each linked field's name to its link table's
		/// DesignerName; fields whose link table does not resolve are left out.
		/// </summary>
		static void FillLinkFieldTableDisplayNames(ITableMetaData formTable, FormDesignerData result, ISessionContext sessionContext)
		{
			result.LinkFieldTableDisplayNames = new Dictionary<string, string>();
			foreach (IFieldMetaData fieldMetaData in formTable.Fields.Values)
			{
				if (fieldMetaData.Link != null && fieldMetaData.Link.LinkTableRef != null)
				{
					ITableMetaData linkTableMetaData = Meta.Readonly.Get<ITableMetaData>(fieldMetaData.Link.LinkTableRef, sessionContext);
					if (linkTableMetaData != null)
					{
						// Dictionary.Add throws on a repeated key, so field names must be unique
						// within the table.
						result.LinkFieldTableDisplayNames.Add(fieldMetaData.FieldName, linkTableMetaData.DesignerName);
					}
				}
			}
		}
	}
}
