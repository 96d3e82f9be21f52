using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using DataLayer;
using DataLayer.Expressions;
using DataLayer.Security;
using HEAT.Reporting.Data.Contract.Enums;
using HEAT.Reporting.Data.Entity.Repositories;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.FusionSettings;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;

namespace SaaS.WebUI
{
	public partial class ObjectToolbarDef
	{
		/// <summary>
		/// See comment in PrepareItemsForTransfer
		/// </summary>
		public List<ObjectToolbarItemDef> Items;
		private List<object[]> jsonItems;

		public class ToolbarParams
		{
			///<summary>If the toolbar is being displayed inside a view, the name of the view.</summary>
			public string ViewName;
			///<summary>The name of the parent business objects of the object for which this toolbar is being built.</summary>
			public string ParentName;
			///<summary>The TableDef tableRef of the object type</summary>
			public string TableRef;
			/// <summary>Tablerefs of members of groups in main form. Used to determine members for new button</summary>
			public HashSet<string> GroupMembersForNewButton;
			/// <summary>Action scope is used to determine which actions are shown. For example, if the toolbar is for a list,
			/// do the actions apply to all items or individual items</summary>
			public QuickActionScope actionScope;
			/// <summary>Most recently used template, if any</summary>
			public object[] mruTemplates;
			/// <summary>Custom toolbar item order, based on recent modifications by user</summary>
			public string customOrder;
			/// <summary>Determines if the actions are for workspace content</summary>
			public bool isWorkspace;

			public ToolbarParams() { isWorkspace = true; }
		}

		internal class ActionDef
		{
			public string ActionType;
			public string ActionName;
			public IExpressionMetaData DisabledExpression;
			public IExpressionMetaData HiddenExpression;
			/// <summary>
			/// For actions that are selected, determine if action should be disabled
			/// </summary>
			public bool? Disabled;
		}

		internal class ActionData
		{
			public QuickActionScope actionScope;
			public Dictionary<string, ActionDef> actionDefs;
			public Dictionary<string, ObjectToolbarItemMetaData> actionGroups;
			public List<IObjectToolbarItemMetaData> allActionItems;
			public List<IObjectToolbarItemMetaData> actionTemplateItems;
			public bool allActionsRead;
			public bool personalActionsAdded;
			public bool editActionsAdded;
			public bool isWorkspace;

			public ActionData() { isWorkspace = true; }

			public void EnsureActionData(string tableRef, ISessionContext sessionContext)
			{
				if (!allActionsRead)
				{
					allActionItems = new List<IObjectToolbarItemMetaData>();
					actionTemplateItems = new List<IObjectToolbarItemMetaData>();
					actionDefs = new Dictionary<string, ActionDef>();
					actionGroups = new Dictionary<string, ObjectToolbarItemMetaData>();
					ReadObjectActions(tableRef, isWorkspace, sessionContext, allActionItems, actionTemplateItems, actionGroups, actionDefs);
					allActionsRead = true;
				}
			}
		}

		public class ActionExpression
		{
			public string ExpressionText;
			public ExpressionMetaData Expression;
		}

		private enum ActionOwnership
		{
			Public = 0,
			Private = 1
		}

		public List<object[]> JsonItems
		{
			get { return jsonItems; }
			set { jsonItems = value; }
		}
		public List<ExpressionMetaData> Expressions = new List<ExpressionMetaData>();

		/// <summary>
		/// Converts the nested toolbar items into a compact form for transfer to the client.
		/// The nested structure is converted to a couple of lists of arrays to transfer the needed data. MultiDimentional arrays don't seem to work and
		/// we want to reduce the amount of data even further, so we'll use variable length arrays in the order of Ordinals in ObjectToolbarItemDef.cs.
		/// Members of the parameter array will be skipped if they have default values. A bit of extra trickery in the client will restore the default values.
		/// </summary>
		public void PrepareItemsForTransfer()
		{
			CreateJsonItems();
			Items = null; // will cause all toolbars to be recreated from data (correct, but inefficient)
		}

		public static ObjectToolbarDef BuildToolbarDef(IEnumerable<IObjectToolbarItemMetaData> meta, ToolbarParams toolbarParams, ISessionContext sessionContext)
		{
			return BuildToolbarDef(meta, toolbarParams, false, sessionContext);
		}

		public static ObjectToolbarDef BuildToolbarDef(IEnumerable<IObjectToolbarItemMetaData> meta, ToolbarParams toolbarParams, bool isSimpleMode, ISessionContext sessionContext)
		{
			ObjectToolbarDef result = new ObjectToolbarDef();
			result.Items = new List<ObjectToolbarItemDef>();
			ActionData actionData = new ActionData
			{
				actionScope = toolbarParams.actionScope,
				isWorkspace = toolbarParams.isWorkspace,
				actionDefs = new Dictionary<string, ActionDef>(),
				actionTemplateItems = new List<IObjectToolbarItemMetaData>()
			};
			AddToolbarItemDefs(result.Items, meta, toolbarParams, actionData, sessionContext);
			if (isSimpleMode)
			{
				return result;
			} // if(isSimpleMode)

			if (!actionData.personalActionsAdded)
			{
				AddPersonalActionItemDefs(result.Items, toolbarParams, actionData, sessionContext);
				actionData.personalActionsAdded = true;
			}
			if (!String.IsNullOrEmpty(toolbarParams.customOrder))
			{
				// We're reordering the toolbar before rendering based on how the toolbar has been reordered by the user
				JavaScriptSerializer jss = new JavaScriptSerializer();
				object[] arrIds = jss.Deserialize<object[]>(toolbarParams.customOrder);
				List<ObjectToolbarItemDef> origItems = result.Items;
				Dictionary<string, ObjectToolbarItemDef> origItemDict = new Dictionary<string, ObjectToolbarItemDef>();
				Dictionary<string, ObjectToolbarItemDef> fillerDict = new Dictionary<string, ObjectToolbarItemDef>();
				IDictionary<string, ObjectToolbarItemDef> dictToUse = origItemDict;
				foreach (ObjectToolbarItemDef item in origItems)
				{
					dictToUse = origItemDict;
					if (item.ItemId.StartsWith("Filler"))
					{
						item.ItemId = "Filler";					
						dictToUse = fillerDict;
					}
					dictToUse[item.ItemId] = item;
				}

				// Note that I also need to add in private actions that are not in origItems. Those new private actions need to be added into
				// the result at the proper point based on their ordinal position.
				// I also need to remove anything that is no longer applicable. Note that if a toolbarItem becomes hidden because of a conditional
				// expresssion, then the toolbarItem is not hidden in the UI. It's simply disabled.
				int idxInsertNewPrivateActions = -1;  // Enterprise can render with private actions appended
				result.Items = new List<ObjectToolbarItemDef>();
				foreach(object obj in arrIds)
				{
					Dictionary<string, object> dictObj = obj as Dictionary<string, object>;
					string id = "Filler";
					if (dictObj.ContainsKey("id"))
					{ // new item id is actually in this dictObj for this item
						id = dictObj["id"].ToString();
					}
					else
					{ // a 'frozen' item will appear as an element with no dictionary, thereby remainining where it was
						// if this is the first frozen element, remember the insertion point
						if (idxInsertNewPrivateActions < 0)
							idxInsertNewPrivateActions = result.Items.Count;
					}
					if(origItemDict.ContainsKey(id))
					{ // For general items, we'll take the item in the order specified
						result.Items.Add(origItemDict[id]);
						origItemDict.Remove(id);
					}
					else if(fillerDict.ContainsKey(id))
					{
						result.Items.Add(fillerDict[id]);
						fillerDict.Remove(id);
					}
					else
					{ // If it's not there, it's missing for a couple of reasons
						// 1) It's a new action, which we'll add in now
						// 2) It's no longer available, so it shouldn't be displayed anymore
						if (id.StartsWith("Action:"))
						{ // If it's numeric then it's an actionId. If not, then we don't know what it is.
							string actionId = id.Split(new char[] { ':' })[1];
							ObjectToolbarItemDef itemDef = new ObjectToolbarItemDef();
							itemDef.ItemId = id;
							itemDef.ActionId = actionId;
							itemDef.Kind = ObjectToolbarItemKind.Action; itemDef.Private = true;
							
							// For private actions, we can grab the data immediately!
							// Now that we have access to the actionData, we still need to test to see if the action should be in the list
							actionData.EnsureActionData(toolbarParams.TableRef, sessionContext);
							ActionDef adef;
							if (actionData.actionDefs.TryGetValue(actionId, out adef))
							{
								AssignItemActionData(itemDef, adef);
								result.Items.Add(itemDef);
							}
						}
					}
				}
				// Add the ordered but missing private toolbargroup's
				foreach (KeyValuePair<string, ObjectToolbarItemDef> kvp in origItemDict)
				{
					if (idxInsertNewPrivateActions < 0)
					{
						result.Items.Add(kvp.Value);
					} else
					{
						result.Items.Insert(idxInsertNewPrivateActions++, kvp.Value);
					}
				}
				// append the missing fillers
				foreach (KeyValuePair<string, ObjectToolbarItemDef> kvp in fillerDict)
				{
					result.Items.Add(kvp.Value);
				}
				return result;
			} // if(!String.IsNullOrEmpty(customOrder))

			return result;
		}

		private static void AddToolbarItemDefs(List<ObjectToolbarItemDef> result, IEnumerable<IObjectToolbarItemMetaData> toolbarItems, ObjectToolbarDef.ToolbarParams toolbarParams, ActionData actionData, ISessionContext sessionContext)
		{
			// null check located here to capture all call pathways
			if(toolbarItems == null) return;
			using(Connection cn = new Connection(sessionContext))
			{
				ExpressionPreparer expressionPreparer = new ExpressionPreparer(cn);
				result.AddRange(
					toolbarItems
					.Select(i => BuildItemDef(result, i, toolbarParams, actionData, sessionContext, cn, expressionPreparer))
					.Where(i => i != null));
			}
		}

		private static IObjectToolbarItemMetaData CloneOpenReport(IObjectToolbarItemMetaData itemMeta,
			string text, string parameter1,
			bool showIcon = true, int sourceType = 0)
		{
			var result = new ObjectToolbarItemMetaData
			{
				Kind = itemMeta.Kind,
				HideText = false,
				UseCustomText = false,
				Text = text,
				HideIcon = !showIcon,
				Icon = itemMeta.Icon,
				ToolTip = text,

				Command = itemMeta.Command,
				ActionId = itemMeta.ActionId,
				Parameter1 = parameter1,
				Parameter2 = sourceType == 0 ? null : sourceType.ToString()
			};
			return result;
		}

		private static ObjectToolbarItemDef BuildItemDef(List<ObjectToolbarItemDef> result, IObjectToolbarItemMetaData itemMeta,
			ToolbarParams toolbarParams, ActionData actionData, ISessionContext sessionContext,
			IConnection connection, IExpressionPreparer expressionPreparer)
		{
			ObjectToolbarItemDef itemDef = new ObjectToolbarItemDef();
			AssignItemData(itemDef, itemMeta, sessionContext, expressionPreparer);
			List<IObjectToolbarItemMetaData> submenuMeta = itemMeta.Submenu == null ? null : itemMeta.Submenu.ToList();
			bool shouldAddEditToolbarItem = false;

			if (itemDef.Kind == ObjectToolbarItemKind.Action)
			{
				actionData.EnsureActionData(toolbarParams.TableRef, sessionContext);
				ActionDef actionDef;
				if (!actionData.actionDefs.TryGetValue(itemMeta.ActionId, out actionDef))
					return null; // omit actions not available in this context
				AssignItemActionData(itemDef, actionDef);
			}
			if (itemDef.Kind == ObjectToolbarItemKind.Command)
			{
				if (itemDef.Command == ObjectToolbarCommand.New && itemDef.Parameter1 == null)
				{
					var cmdTableMeta = Meta.Readonly.Get<ITableMetaData>(toolbarParams.TableRef, sessionContext, connection);
					itemDef.Parameter1 = cmdTableMeta.TableRef;
					itemDef.Parameter2 = cmdTableMeta.DisplayName;
				}
				if (itemDef.Command == ObjectToolbarCommand.New && itemDef.ActionId != null)
				{
					// New with an action ref is understood to mean the "new from template" button
					actionData.EnsureActionData(toolbarParams.TableRef, sessionContext);
					ActionDef actDef;
					if(!actionData.actionDefs.TryGetValue(itemDef.ActionId, out actDef))
					{ // if we don't find it, then it wasn't in the actionTemplateItems list and we should omit it
						return null;
					}
					if (actDef.ActionType != "TemplateItem")
					{ // if the action referenced insteaad is a group, then also omit it
						return null;
					}
					AssignItemActionData(itemDef, actDef); // assign the Action's icon and text override (if any) to ensure it is appropriate
				}
				if (!CheckCommandAccessRights(itemDef, toolbarParams.TableRef, sessionContext))
					return null;
				if (itemDef.Command == ObjectToolbarCommand.Actions)
				{
					if (itemMeta.Parameter1 == null)
					{
						if (!actionData.personalActionsAdded)
						{
							AddPersonalActionItemDefs(result, toolbarParams, actionData, sessionContext);
							actionData.personalActionsAdded = true;
						}
					}

					actionData.EnsureActionData(toolbarParams.TableRef, sessionContext);
					if (itemMeta.Parameter1 == null)
					{
						if (actionData.allActionItems == null || actionData.allActionItems.Count == 0)
						{
							shouldAddEditToolbarItem = true;
							// Actions menu item will be shown but disabled.
						}
						else
						{
							submenuMeta = actionData.allActionItems;
							shouldAddEditToolbarItem = true;
						}
					}
					else
					{
						ObjectToolbarItemMetaData groupDef;
						actionData.actionGroups.TryGetValue(itemDef.Parameter1, out groupDef);
						if (groupDef == null || groupDef.Submenu == null || groupDef.Submenu.Count == 0)
							return null;
						AssignItemGroupData(itemDef, groupDef);
						submenuMeta = groupDef.Submenu.ToList<IObjectToolbarItemMetaData>();
					}
				}
				if (itemDef.Command == ObjectToolbarCommand.OpenReport)
				{
					itemDef.Disabled = true;

					bool isReportManagerAvailable = false;
					bool isReportViewerAvailable = false;
					var roleWindowOption = Meta.Readonly.Get<IRoleWindowOptions>(sessionContext.CurrentRole(), sessionContext, null);
					if (roleWindowOption != null && roleWindowOption.Workspaces != null && roleWindowOption.Workspaces.Count > 0)
					{
						foreach (var workspace in roleWindowOption.Workspaces)
						{
							if (workspace.workspaceType == "ReportManager")
							{
								bool hidden = EvaluateHiddenExpression(workspace.HiddenExpression, sessionContext);
								itemDef.Disabled = hidden;
								isReportManagerAvailable = !hidden;
							}
							if (workspace.workspaceType == "ReportViewer")
							{
								bool hidden = EvaluateHiddenExpression(workspace.HiddenExpression, sessionContext);
								itemDef.Disabled = hidden;
								isReportViewerAvailable = !hidden;
							}
						}
					}

					if (String.IsNullOrWhiteSpace(itemDef.Parameter1) && (isReportViewerAvailable || isReportManagerAvailable))
					{
						var userid = sessionContext.LoginID();
						var sourceType = toolbarParams.actionScope == QuickActionScope.PerCollection ? DataSourceType.Collectiion : DataSourceType.TableBase;
						var tableRef = toolbarParams.ParentName;
						var viewName = toolbarParams.ViewName ?? string.Empty;
						var context = ContextConverter.Convert(HttpContext.Current);

						if (String.IsNullOrWhiteSpace(tableRef))
						{
							itemDef.HiddenExpression = new ExpressionMetaData(new ExpressionMetaData.LiteralNode { Value = true });
						}
						else
						{
							var languageId = sessionContext.LanguageId();
							var myReports = new Dictionary<string, string>();
							var othersReports = new Dictionary<string, string>();
							var defaultReportOrTemplate = new Dictionary<string, string>();
							var connParam = DataLayer.ODB.GetConnectionParams(sessionContext);
							var conn = connParam?.ConnectionString;


							if (isReportViewerAvailable)
							{
								using (var repository = new ReportDefinitionRepository(conn))
								{
									var defaultReport = repository.GetDefault(tableRef, viewName, sourceType, languageId, sessionContext.CurrentRole());
									if (defaultReport != null)
										defaultReportOrTemplate.Add(defaultReport.RecId, defaultReport.Name);
									foreach (var report in repository.GetByUserIdAndLanguageId(userid, tableRef, viewName, sourceType, languageId))
									{
										if (report.IsGlobal && report.UserId != userid)
											othersReports.Add(report.RecId, report.Name);
										else
											myReports.Add(report.RecId, report.Name);
									}
								}
								submenuMeta = new List<IObjectToolbarItemMetaData>();
								foreach (var item in defaultReportOrTemplate.Keys)
								{
									submenuMeta.Add(CloneOpenReport(itemMeta,
										S._S("Default Template", context),
										item));
									break; // always one item in list
								}
								if (defaultReportOrTemplate.Count == 0)
								{ // if no default template exists, make sure the user has access to one!
									submenuMeta.Add(CloneOpenReport(itemMeta,
										S._S("Default Template", context),
										tableRef,
										true,
										(int)sourceType));
								}
								if (myReports.Count > 0)
									submenuMeta.Add(new ObjectToolbarItemMetaData { Kind = ObjectToolbarItemKind.Separator });
								foreach (var item in myReports.Keys)
								{
									submenuMeta.Add(CloneOpenReport(itemMeta,
										myReports[item],
										item));
								}
								if (othersReports.Count > 0)
									submenuMeta.Add(new ObjectToolbarItemMetaData { Kind = ObjectToolbarItemKind.Separator });
								foreach (var item in othersReports.Keys)
								{
									submenuMeta.Add(CloneOpenReport(itemMeta,
										othersReports[item],
										item));
								}
								if (isReportManagerAvailable)
									submenuMeta.Add(new ObjectToolbarItemMetaData { Kind = ObjectToolbarItemKind.Separator });
							}
							if (isReportManagerAvailable)
							{
								if (submenuMeta == null)
									submenuMeta = new List<IObjectToolbarItemMetaData>();
								submenuMeta.Add(CloneOpenReport(itemMeta,
										S._S("Report Manager", context),
										"manage",
										showIcon: false));
							}
						}
					}
				}
				if (itemDef.Command == ObjectToolbarCommand.NewByType)
				{
					if (submenuMeta == null)
						submenuMeta = new List<IObjectToolbarItemMetaData>();
					else
						submenuMeta = new List<IObjectToolbarItemMetaData>(submenuMeta);

					var newRecordActionType = BuildNewRecordTypeList(toolbarParams, sessionContext, connection);
					if (newRecordActionType.Count == 1)
					{
						bool hidetext = itemDef.HideText;
						bool usecustomtext = itemDef.UseCustomText;
						bool hideicon = itemDef.HideIcon;
						string text = itemDef.Text;
						string tooltip = itemDef.ToolTip;
						string icon = itemDef.Icon;
						IExpressionMetaData disabledExpr = itemDef.DisabledExpression;
						IExpressionMetaData hiddenExpr = itemDef.HiddenExpression;
						AssignItemData(itemDef, newRecordActionType[0], sessionContext, expressionPreparer);
						itemDef.HideText = hidetext;
						itemDef.UseCustomText = usecustomtext;
						if (usecustomtext)
							itemDef.Text = text;
						itemDef.HideIcon = hideicon;
						itemDef.ToolTip = tooltip;
						itemDef.Icon = icon;
						itemDef.DisabledExpression = disabledExpr;
						itemDef.HiddenExpression = hiddenExpr;
					}
					else if (newRecordActionType.Count > 0)
						submenuMeta.AddRange(newRecordActionType);
					else
						return null;

					actionData.EnsureActionData(toolbarParams.TableRef, sessionContext);
					if (actionData.actionTemplateItems != null && actionData.actionTemplateItems.Count > 0)
					{
						submenuMeta.AddRange(actionData.actionTemplateItems);
					}
					submenuMeta.Add(new ObjectToolbarItemMetaData
					{
						Kind = ObjectToolbarItemKind.Command,
						Command = ObjectToolbarCommand.NewByTypeMRU
					});
				}
				if (itemDef.Command == ObjectToolbarCommand.NewByTypeListItem)
				{
					submenuMeta = submenuMeta == null
						? new List<IObjectToolbarItemMetaData>()
						: new List<IObjectToolbarItemMetaData>(submenuMeta);
					actionData.EnsureActionData(toolbarParams.TableRef, sessionContext);
					if (actionData.actionTemplateItems != null && actionData.actionTemplateItems.Count > 0)
					{
						submenuMeta.AddRange(actionData.actionTemplateItems);
					}
				}
				if (itemDef.Command == ObjectToolbarCommand.NewByTypeMRU)
				{
					actionData.EnsureActionData(toolbarParams.TableRef, sessionContext);
					// The menu is built from the list of recent templates the user has opened
					if (toolbarParams.mruTemplates != null)
					{
						result.AddRange(toolbarParams.mruTemplates.Cast<string>()
							.Select(i => BuildItemDef(result, new ObjectToolbarItemMetaData
							{
								Kind = ObjectToolbarItemKind.Command,
								Command = ObjectToolbarCommand.New,
								ActionId = i // actionId is the RecId of the template to open
							}, toolbarParams, actionData, sessionContext, connection, expressionPreparer)).Where(d => d != null));
						return null; // by returning null, we prevent this item from being added to the user's toolbar used to create this menu
					}
					else
					{
						return null; // omit the menu since there are no items
					}
				}
				if (itemDef.Command == ObjectToolbarCommand.EditActions)
				{
					if (!Authorization.HasModuleRights(sessionContext, Authorization.SystemModule.Internal, new[] { Scope.User, Scope.LevelBase }, SecurityRight.Write))
						return null; // omit this item
					actionData.editActionsAdded = true; // ensure we don't duplicate adding the action editor more than once
				}
			}
			if ((submenuMeta != null && submenuMeta.Count > 0) || itemDef.Command == ObjectToolbarCommand.Actions)
			{
				itemDef.Submenu = new List<ObjectToolbarItemDef>();
				AddToolbarItemDefs(itemDef.Submenu, submenuMeta, toolbarParams, actionData, sessionContext);
				if (shouldAddEditToolbarItem && !actionData.editActionsAdded && Authorization.HasModuleRights(sessionContext, Authorization.SystemModule.Internal, new[] { Scope.User, Scope.LevelBase }, SecurityRight.Write))
				{
					itemDef.Submenu.Add(new ObjectToolbarItemDef
					{
						ItemId = $"{ObjectToolbarItemKind.Command}:{ObjectToolbarCommand.EditActions}",
						Kind = ObjectToolbarItemKind.Command,
						Command = ObjectToolbarCommand.EditActions
					});
					actionData.editActionsAdded = true;
				}
			}
			return itemDef;
		}

		private static bool EvaluateHiddenExpression(IExpressionMetaData expressionMetadata, ISessionContext sessionContext)
		{
			if (expressionMetadata == null) return false;
			object records = ExpressionEvalContext.GetValue(
				expressionMetadata, // metadata
				null, //singleTableTag
				null, //parentTableTag
				sessionContext, // sessionContext
				null, // connection,
				null, // expressionEvals
				null, //rang selection
				null, //range resolver
				null); // prompt resolver
			return records is Boolean && Convert.ToBoolean(records);
		}

		private static void AssignItemData(ObjectToolbarItemDef itemDef, IObjectToolbarItemMetaData itemMeta, ISessionContext sessionContext, IExpressionPreparer expressionPreparer)
		{
			itemDef.Kind = itemMeta.Kind;
			itemDef.HideText = itemMeta.HideText;
			itemDef.UseCustomText = itemMeta.UseCustomText;
			itemDef.HideIcon = itemMeta.HideIcon;
			itemDef.Text = itemMeta.Text;
			itemDef.ToolTip = itemMeta.ToolTip;
			itemDef.Icon = itemMeta.Icon;
			itemDef.HiddenExpression = expressionPreparer.PrepareExpression(itemMeta.HiddenExpression, sessionContext);
			itemDef.DisabledExpression = expressionPreparer.PrepareExpression(itemMeta.DisabledExpression, sessionContext);
			itemDef.ActionId = itemMeta.ActionId;
			itemDef.Command = itemMeta.Command;
			itemDef.Parameter1 = itemMeta.Parameter1;
			itemDef.Parameter2 = itemMeta.Parameter2;
			itemDef.Private = itemMeta.Private;
			itemDef.ItemId = itemMeta.ActionId == null ? String.Format("{0}:{1}", itemMeta.Kind, itemMeta.Command) :
				String.Format("{0}:{1}", itemMeta.Kind, itemDef.ActionId); // keys private actions differently
			itemDef.ShortcutKey = itemMeta.ShortcutKey;
		}

		private static void AssignItemGroupData(ObjectToolbarItemDef itemDef, ObjectToolbarItemMetaData groupDef)
		{
			if (itemDef.Text == null) // Supersede the group text with the custom text from the toolbar item
				itemDef.Text = groupDef.Text;
			// The hidden and disabled expressions from the toolbar item are combined with the group expressions
			itemDef.DisabledExpression = CombineExpressions(itemDef.DisabledExpression, groupDef.DisabledExpression);
			itemDef.HiddenExpression = CombineExpressions(itemDef.HiddenExpression, groupDef.HiddenExpression);
		}

		private static void AssignItemActionData(ObjectToolbarItemDef itemDef, ActionDef actionDef)
		{
			itemDef.ActionType = actionDef.ActionType;
			itemDef.Disabled = actionDef.Disabled.GetValueOrDefault();
			if (itemDef.Text == null) // Supersede the action text with the custom text from the toolbar item
				itemDef.Text = actionDef.ActionName;
			// The hidden and disabled expressions from the toolbar item are combined with the action expressions
			itemDef.DisabledExpression = CombineExpressions(itemDef.DisabledExpression, actionDef.DisabledExpression);
			itemDef.HiddenExpression = CombineExpressions(itemDef.HiddenExpression, actionDef.HiddenExpression);
		}

		private static IExpressionMetaData CombineExpressions(IExpressionMetaData left, IExpressionMetaData right)
		{
			if (left == null) return right;
			if (right == null) return left;
			ExpressionMetaData result = new ExpressionMetaData();
			ExpressionMetaData.BinaryNode orNode = new ExpressionMetaData.BinaryNode();
			orNode.Kind = ExpressionMetaData.NodeKind.Binary;
			orNode.Op = ExpressionMetaData.BinaryOp.Or;
			orNode.Left = (ExpressionMetaData.ExpressionNode)((ICloneable)left.Tree).Clone();
			orNode.Right = (ExpressionMetaData.ExpressionNode)((ICloneable)right.Tree).Clone();
			result.Tree = orNode;
			if (left.FieldRefs == null || right.FieldRefs == null)
				throw new ArgumentNullException("FieldRefs"); // actionMetadata doesn't allow null.
			result.FieldRefs = new List<string>(left.FieldRefs);
			foreach (string fieldRef in right.FieldRefs)
				if (!result.FieldRefs.Contains(fieldRef))
					result.FieldRefs.Add(fieldRef);
			Action<IExpressionNode> changeFieldIndex = GetChangeFieldIndexAction(right.FieldRefs, result.FieldRefs);
			TraverseExpression(orNode.Right, changeFieldIndex);
			return result;
		}

		private static void TraverseExpression(IExpressionNode expressionNode, Action<IExpressionNode> handler)
		{
			handler(expressionNode);
			foreach (IExpressionNode childNode in GetExpressionChildNodes(expressionNode))
			{
				TraverseExpression((ExpressionMetaData.ExpressionNode) childNode, handler);
			}
		}

		private static IEnumerable<IExpressionNode> GetExpressionChildNodes(IExpressionNode expressionNode)
		{
			List<IExpressionNode> result = new List<IExpressionNode>(2);
			if (expressionNode is IBinaryNode)
			{
				IBinaryNode binaryNode = (IBinaryNode)expressionNode;
				result.Add(binaryNode.Left);
				result.Add(binaryNode.Right);
			}
			else if (expressionNode is IConditionNode)
			{
				IConditionNode conditionNode = (IConditionNode)expressionNode;
				result.Add(conditionNode.Condition);
				result.Add(conditionNode.WhenTrue);
				result.Add(conditionNode.WhenFalse);
			}
			else if (expressionNode is IFunctionNode)
			{
				foreach (ExpressionMetaData.ExpressionNode arg in ((IFunctionNode)expressionNode).Arguments)
					result.Add(arg);
			}
			else if (expressionNode is IPlaceHolderNode)
			{
				IPlaceHolderNode placeNode = (IPlaceHolderNode)expressionNode;
				result.Add(placeNode.Argument);
			}
			else if (expressionNode is IUnaryNode)
			{
				IUnaryNode unaryNode = (IUnaryNode)expressionNode;
				result.Add(unaryNode.Arg);
			}
			return result;
		}

		private static Action<IExpressionNode> GetChangeFieldIndexAction(IEnumerable<string> originalFieldRefs, IEnumerable<string> combinedFieldRefs)
		{
			return node =>
			{
				ExpressionMetaData.FieldNode fieldNode = node as ExpressionMetaData.FieldNode;
				if (fieldNode != null)
				{
					string fieldRef = originalFieldRefs.ElementAt(fieldNode.FieldIndex);
					int newFieldIndex = combinedFieldRefs.ToList().IndexOf(fieldRef);
					if (newFieldIndex < 0)
						throw new ArgumentException("newIndex");
					fieldNode.FieldIndex = newFieldIndex;
				}
			};
		}

		private static void AddPersonalActionItemDefs(List<ObjectToolbarItemDef> result, ToolbarParams toolbarParams, ActionData actionData, ISessionContext sessionContext)
		{
			actionData.EnsureActionData(toolbarParams.TableRef, sessionContext);
			List<IObjectToolbarItemMetaData> metaList = new List<IObjectToolbarItemMetaData>();
			AddActionToolbarItems(metaList, actionData.actionScope, toolbarParams.TableRef, ActionOwnership.Private, sessionContext);
			AddToolbarItemDefs(result, metaList, toolbarParams, actionData, sessionContext);
		}

		private static bool CheckCommandAccessRights(ObjectToolbarItemDef itemDef, string tableRef, ISessionContext context)
		{
			switch (itemDef.Command)
			{
				case ObjectToolbarCommand.Save:
					// Object rights will be checked for new and modified 
					return Authorization.HasObjectRight(context, tableRef, SecurityRight.Write);
				case ObjectToolbarCommand.Delete:
					// Object rights will be checked for deleted objects.
					return Authorization.HasObjectRight(context, tableRef, SecurityRight.Delete);
				case ObjectToolbarCommand.New:
					return Authorization.HasObjectRight(context,
						String.IsNullOrEmpty(itemDef.Parameter1)
							? tableRef
							: itemDef.Parameter1, SecurityRight.Create);
			}
			return true;
		}


		private static List<ObjectToolbarItemMetaData> BuildNewRecordTypeList(ToolbarParams toolbarParams, ISessionContext sessionContext, IConnection connection)
		{
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(toolbarParams.TableRef, sessionContext, connection);
			List<ITableMetaData> members = new List<ITableMetaData>();
			if (tableMeta.IsGroupBase())
			{
				members.AddRange(
					Meta.Readonly.GetAll<ITableMetaData>(sessionContext,
					toolbarParams.GroupMembersForNewButton.Where(m => Authorization.HasObjectRight(sessionContext, m, SecurityRight.Create)).ToArray(),
					connection)
				);
			}
			else if (Authorization.HasObjectRight(sessionContext, tableMeta.TableRef, SecurityRight.Create))
			{
				members.Add(tableMeta);
			}

			return members.Select(t => new ObjectToolbarItemMetaData
			{
				Kind = ObjectToolbarItemKind.Command,
				Command = ObjectToolbarCommand.New,
				Parameter1 = t.TableRef,
				Parameter2 = t.DisplayName
			}).ToList();
		}

		private static void ReadObjectActions(string tableRef, bool isWorkspace, ISessionContext sessionContext, List<IObjectToolbarItemMetaData> allActionItems, List<IObjectToolbarItemMetaData> actionTemplateItems, Dictionary<string, ObjectToolbarItemMetaData> actionGroups, Dictionary<string, ActionDef> actionDefs)
		{
			var actionsList = SaaS.WebUI.QuickActions.QuickActionsController.GetQuickActionsList(tableRef, String.Empty, isWorkspace, sessionContext.LoginID(), false, false, sessionContext);
			if (actionsList.Count > 0)
			{ // only create an expression preparer if we need to for improved performance
				using (Connection connection = new Connection(sessionContext))
				{
					ExpressionPreparer expressionPreparer = new ExpressionPreparer(connection);
					ReadObjectActionsList(actionsList, isWorkspace, allActionItems, actionTemplateItems, actionGroups, actionDefs, sessionContext, expressionPreparer);
				}
			}
			if (actionTemplateItems.Count == 1 && actionTemplateItems[0].Kind == ObjectToolbarItemKind.Group)
			{ // in case there is just one template group, don't group it, just use the contents of the group
				var submenu = actionTemplateItems[0].Submenu;
				actionTemplateItems.Clear();
				if (submenu != null)
					actionTemplateItems.AddRange(submenu);
			}
		}

		private static void ReadObjectActionsList(List<Action.ActionListItem> actions, bool isWorkspace, List<IObjectToolbarItemMetaData> actionItems, List<IObjectToolbarItemMetaData> actionTemplateItems, Dictionary<string, ObjectToolbarItemMetaData> actionGroups, Dictionary<string, ActionDef> actionDefs, ISessionContext sessionContext, IExpressionPreparer expressionPreparer)
		{
			foreach (var actionItem in actions)
			{
				if (actionItem.NodeStyle == "item")
				{
					string actionId = actionItem.ActionId.ToString();
					var actionDef = new ActionDef
					{
						DisabledExpression = actionItem.DisabledExpression,
						HiddenExpression = actionItem.HiddenExpression,
						ActionName = actionItem.Name,
						ActionType = actionItem.ActionType,
						Disabled = actionItem.IsDisabled
					};
					actionDef.DisabledExpression = expressionPreparer.PrepareExpression(actionDef.DisabledExpression, sessionContext);
					actionDef.HiddenExpression = expressionPreparer.PrepareExpression(actionDef.HiddenExpression, sessionContext);

					actionDefs.Add(actionId, actionDef);
					actionItems.Add(new ObjectToolbarItemMetaData
					{
						Kind = ObjectToolbarItemKind.Action,
						ActionId = actionId,
					});
					if (actionItem.ActionType == "TemplateItem")
					{
						actionTemplateItems.Add(new ObjectToolbarItemMetaData
						{
							Kind = ObjectToolbarItemKind.Command,
							Command = ObjectToolbarCommand.New,
							ActionId = actionId
						});
					}
				}
				else if (actionItem.NodeStyle == "group")
				{
					List<IObjectToolbarItemMetaData> subActions = new List<IObjectToolbarItemMetaData>();
					List<IObjectToolbarItemMetaData> subActionTemplates = new List<IObjectToolbarItemMetaData>();
					Action.ActionGroup asActionGroup = (Action.ActionGroup)actionItem;
					ReadObjectActionsList(asActionGroup.Items, isWorkspace, subActions, subActionTemplates, actionGroups, actionDefs, sessionContext, expressionPreparer);
					ObjectToolbarItemMetaData actionGroup = new ObjectToolbarItemMetaData
					{
						Kind = ObjectToolbarItemKind.Group,
						Text = actionItem.Name,
						Submenu = subActions.Cast<ObjectToolbarItemMetaData>().ToList()
					};
					if (asActionGroup.Items.Count > 0)
					{
						actionItems.Add(actionGroup);
						actionGroups.Add(actionItem.Name, actionGroup);
						if (subActionTemplates.Count > 0)
						{
							actionTemplateItems.Add(new ObjectToolbarItemMetaData
							{
								Kind = ObjectToolbarItemKind.Group,
								Text = actionItem.Name,
								Submenu = subActionTemplates.Cast<ObjectToolbarItemMetaData>().ToList(),
							});
						}
					}
				}
			}
		}

		public static List<IObjectToolbarItemMetaData> BuildDefaultToolbar(string layoutTableRef, LayoutPanelDef panelDef, ChildPanelData panelData, ISessionContext sessionContext)
		{
			List<IObjectToolbarItemMetaData> result = new List<IObjectToolbarItemMetaData>();
			string tableRef;
			bool allowCommands;
			QuickActionScope qaScope;
			if (panelDef.FormView != null)
			{
				tableRef = panelDef.FormView.TableRef;
				allowCommands = true;
				qaScope = QuickActionScope.PerItem;
			}
			else if (panelDef.ListView != null)
			{
				tableRef = layoutTableRef;
				allowCommands = true;
				qaScope = QuickActionScope.PerCollection;
			}
			else if (panelDef.ChildPanel != null)
			{
				tableRef = panelData.tableRef;
				allowCommands = panelData.relationshipAllowsLink;
				qaScope = panelData.relationshipTargetsMany ? QuickActionScope.PerCollection : QuickActionScope.PerItem;
			}
			else
			{
				var context = ContextConverter.Convert(HttpContext.Current);
				throw new Exception(S._S("BuildDefaultToolbar: invalid paneDef encountered. layout for {0}", context, layoutTableRef));
			}
			if (panelDef.FormView != null)
			{ // Duplicate Button
				result.Add(new ObjectToolbarItemMetaData
				{
					Kind = ObjectToolbarItemKind.Command,
					Command = ObjectToolbarCommand.Duplicate
				});
			}
			if (allowCommands)
			{ // New Button
				result.Add(new ObjectToolbarItemMetaData
				{
					Kind = ObjectToolbarItemKind.Command,
					Command = ObjectToolbarCommand.NewByType
				});
			}
			if (panelDef.FormView != null)
			{ // Save Button
				result.Add(new ObjectToolbarItemMetaData
				{
					Kind = ObjectToolbarItemKind.Command,
					Command = ObjectToolbarCommand.Save,
				});
			}
			if (panelDef.ListView != null)
			{ // Delete Button
				result.Add(new ObjectToolbarItemMetaData
				{
					Kind = ObjectToolbarItemKind.Command,
					Command = ObjectToolbarCommand.Delete
				});
			}
			if (panelDef.ListView != null || panelDef.FormView != null)
			{ // Export Button
				result.Add(new ObjectToolbarItemMetaData
				{
					Kind = ObjectToolbarItemKind.Command,
					Command = ObjectToolbarCommand.Export
				});
			}
			if (panelDef.FormView != null)
			{ // "..." button for clip path
				result.Add(new ObjectToolbarItemMetaData
				{
					Kind = ObjectToolbarItemKind.Command,
					Command = ObjectToolbarCommand.ShowPath,
					HideText = true // not used for this item
				});
			}
			result.Add(new ObjectToolbarItemMetaData
			{ // spacer button will absort extra white space without horizontal scroll
				Kind = ObjectToolbarItemKind.Filler
			});

			AddActionToolbarItems(result, qaScope, tableRef, ActionOwnership.Public, sessionContext);

			result.Add(new ObjectToolbarItemMetaData
			{
				Kind = ObjectToolbarItemKind.Command,
				Command = ObjectToolbarCommand.Actions
			});
			return result;
		}

		/// <summary>
		/// Build the toolbar for a detail tab
		/// </summary>
		public static ObjectToolbarDef GetDetailTabToolbar(string layoutName, string viewName, int tabIndex, object[] mruTemplates, ISessionContext sessionContext)
		{
			var layoutMeta = Meta.Readonly.Get<ILayoutMetaData>(layoutName, sessionContext, null);
			var context = ContextConverter.Convert(HttpContext.Current);
			if (layoutMeta == null) throw new Exception(S._S("GetDetailTabToolbar: business object layout not found: {0}", context, layoutName));
			LayoutPanelDef panelDef = LayoutDef.GetLayoutPanelDef(layoutMeta, viewName, tabIndex);
			if (panelDef.ChildPanel == null) throw new Exception(S._S("GetDetailTabToolbar: child tab {0} is not found in view {1} in layout {2}", context, tabIndex, viewName, layoutName));
			var parentTableMeta = Meta.Readonly.Get<ITableMetaData>(panelDef.ChildPanelParentView.TableRef, sessionContext, null);
			ChildPanelData panelData = LayoutDef.GetChildPanelData(layoutName, parentTableMeta.TableRef, panelDef.ChildPanel, sessionContext);
			if (panelData.isForMasterTable || panelData.relationshipTargetsAudit) return null;
			IEnumerable<IObjectToolbarItemMetaData> metaItems = panelDef.ChildPanel.Toolbar;
			if (metaItems == null)
			{ // Take the default toolbar when there is no specifically defined toolbar
				metaItems = BuildDefaultToolbar(layoutMeta.TableRef, panelDef, panelData, sessionContext);
			}
			ObjectToolbarDef.ToolbarParams buildParams = new ObjectToolbarDef.ToolbarParams();
			buildParams.actionScope = panelData.relationshipTargetsMany ? QuickActionScope.PerCollection : QuickActionScope.PerItem;
			buildParams.mruTemplates = mruTemplates;
			buildParams.TableRef = panelData.tableRef;
			buildParams.GroupMembersForNewButton = new HashSet<string>();
			buildParams.isWorkspace = false;
			if (panelDef.ChildPanel.MainForms != null)
				buildParams.GroupMembersForNewButton.UnionWith(panelDef.ChildPanel.MainForms.Keys);

			string componentKey = String.Format("{0}:{1}Toolbar:{2}:{3}", layoutMeta.TableRef, panelData.relationshipTargetsMany ? "grid" : "form", layoutName, panelData.tableRef);
			var state = StateManager.GetComponentState(sessionContext, componentKey);
			if (state.ContainsKey(componentKey))
				buildParams.customOrder = state[componentKey].ToString();
			ObjectToolbarDef result = BuildToolbarDef(metaItems, buildParams, sessionContext);

			return result;
		}

		public void CreateJsonItems()
		{
			List<KeyValuePair<string, ExpressionMetaData>> exprDict = new List<KeyValuePair<string, ExpressionMetaData>>();
			jsonItems = GetJsonItemDefs(Items, exprDict);
			Expressions = exprDict.Select(kvp => kvp.Value).ToList();
		}

		public static List<object[]> GetJsonItemDefs(IEnumerable<ObjectToolbarItemDef> toolbarItems, List<KeyValuePair<string, ExpressionMetaData>> exprDict)
		{
			List<object[]> arrItems = new List<object[]>();
			foreach (ObjectToolbarItemDef itemDef in toolbarItems)
			{
				List<object> item = new List<object>();
				int expr1Idx = AddExpression(exprDict, (ExpressionMetaData)itemDef.HiddenExpression);
				int expr2Idx = AddExpression(exprDict, (ExpressionMetaData)itemDef.DisabledExpression);
				object[] fieldvalues =
				{
					itemDef.Kind,
					itemDef.Text,
					itemDef.ActionId,
					itemDef.ItemId,
					itemDef.ActionType,
					itemDef.Parameter1,
					expr1Idx,
					itemDef.Command,
					itemDef.Parameter2,
					itemDef.Icon,
					expr2Idx,
					itemDef.ToolTip,
					itemDef.UseCustomText,
					itemDef.HideText,
					itemDef.HideIcon,
					itemDef.Private,
					itemDef.Disabled,
					itemDef.ShortcutKey,
				};
				// truncate default values
				bool hasValue = false;
				Stack<object> revStack = new Stack<object>();  // order on stack reverses
				for (int i = fieldvalues.Length - 1; i >= 0; i--)
				{ // start at the end because default values are likely there
					object field = fieldvalues[i];
					if (hasValue || field is Boolean && (Boolean)field == true
						|| field is String && ((String)field).Length > 0
						|| field is Int32 && (Int32)field != 0
						|| field is Enum && Convert.ToInt32(field) != 0
						|| (!(field is String) && !(field is Boolean) &&
							!(field is Int32) && !(field is Enum) && field != null) // covers objects and null
						) // first non-default
					{
						revStack.Push(fieldvalues[i]);
						hasValue = true;
					}
				}
				while (revStack.Count > 0)
				{ // create backing array in correct order
					object field = revStack.Pop();
					item.Add(field);
				}
				if (itemDef.Submenu != null)
				{ // recursive descent
					List<object[]> subItems = GetJsonItemDefs(itemDef.Submenu, exprDict);
					item.Add(subItems);
				}
				arrItems.Add(item.ToArray());
			}
			return arrItems;
		}
		private static int AddExpression(List<KeyValuePair<string, ExpressionMetaData>> exprDict, ExpressionMetaData expressionMeta)
		{
			if (expressionMeta != (ExpressionMetaData)null)
			{
				string strExpr = ExpressionPrinter.ExpressionToString(expressionMeta, null, 80);

				int idx = exprDict.FindIndex(kvp => kvp.Key == strExpr);
				if (idx < 0)
				{
					exprDict.Add(new KeyValuePair<string, ExpressionMetaData>(strExpr, expressionMeta));
					return exprDict.Count - 1 + 1;
				}
				else return idx + 1; // indexes are shifted to allow for an empty field at zero being meta.Expression
			}
			else return 0;
		}
		public static List<ObjectToolbarItemDef> GetToolbarItemsFromJsonItems(IEnumerable<object[]> arrItems, List<ExpressionMetaData> exprDict)
		{
			List<ObjectToolbarItemDef> toolbarItems = new List<ObjectToolbarItemDef>();
			foreach (object[] item in arrItems)
			{
				ObjectToolbarItemDef def = new ObjectToolbarItemDef();
				int i;
				IEnumerable<object[]> submenuItems = null;
				// for this item, as long as we don't see a child array, we'll assume that additional fields have their Ordinal (int) values
				for (i = 0; i < item.Length; i++)
				{
					if (item[i] is IEnumerable<object[]>)
					{
						submenuItems = item[i] as IEnumerable<object[]>;
						break; // can only be last element in array
					}
					string str = item[i] as string;
					if (str == "") str = null;
					switch (i)
					{
						case (int)ObjectToolbarItemDef.Ordinal.Kind:
							def.Kind = (ObjectToolbarItemKind)item[i];
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Text:
							def.Text = str;
							break;
						case (int)ObjectToolbarItemDef.Ordinal.ActionId:
							def.ActionId = str;
							break;
						case (int)ObjectToolbarItemDef.Ordinal.ItemId:
							def.ItemId = str;
							break;
						case (int)ObjectToolbarItemDef.Ordinal.ActionType:
							def.ActionType = str;
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Parameter1:
							def.Parameter1 = str;
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Expression1:
							{
								int idx = (int)item[i];
								if (idx > 0) def.HiddenExpression = exprDict[idx - 1];
							}
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Command:
							def.Command = (ObjectToolbarCommand)item[i];
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Parameter2:
							def.Parameter2 = String.IsNullOrEmpty(str) ? null : str; // objectToolbarDef.Parameter2 doesn't allow null.
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Icon:
							def.Icon = String.IsNullOrEmpty(str) ? null : str; // objectToolbarDef.Icon doesn't allow null.
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Expression2:
							{
								int idx = (int)item[i];
								if (idx > 0) def.DisabledExpression = exprDict[idx - 1];
							}
							break;
						case (int)ObjectToolbarItemDef.Ordinal.ToolTip:
							def.ToolTip = str;
							break;
						case (int)ObjectToolbarItemDef.Ordinal.UseCustomText:
							def.UseCustomText = (bool)item[i];
							break;
						case (int)ObjectToolbarItemDef.Ordinal.HideText:
							def.HideText = (bool)item[i];
							break;
						case (int)ObjectToolbarItemDef.Ordinal.HideIcon:
							def.HideIcon = (bool)item[i];
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Private:
							def.Private = (bool)item[i];
							break;
						case (int)ObjectToolbarItemDef.Ordinal.Disabled:
							def.Disabled = (bool)item[i];
							break;
						case (int)ObjectToolbarItemDef.Ordinal.ShortcutKey:
							break;
						default:
							break;
					}
				}
				if (submenuItems != null)
				{
					def.Submenu = GetToolbarItemsFromJsonItems(submenuItems, exprDict);
				}
				toolbarItems.Add(def);
			}
			return toolbarItems;
		}

		public static void CompareItems(List<ObjectToolbarItemDef> toolbarItems1, List<ObjectToolbarItemDef> toolbarItems2)
		{
			if (toolbarItems1.Count != toolbarItems2.Count) throw new Exception("Different counts");
			foreach (ObjectToolbarItemDef itemDef in toolbarItems1)
			{
				int idx = toolbarItems2.FindIndex(ti => ti.ActionId == itemDef.ActionId && ti.ItemId == itemDef.ItemId && ti.Kind == itemDef.Kind && ti.Command == itemDef.Command && ti.Text == itemDef.Text);
				if (idx < 0) throw new Exception("Item def not found: " + itemDef.ActionId + " " + itemDef.ItemId + " '"
					+ itemDef.Text + "'");
				if (Convert.ToString(itemDef.HiddenExpression) != Convert.ToString(toolbarItems2[idx].HiddenExpression)
					|| Convert.ToString(itemDef.DisabledExpression) != Convert.ToString(toolbarItems2[idx].DisabledExpression)) throw new Exception("Different expressions.");
				if (itemDef.Submenu != null)
					CompareItems(itemDef.Submenu, toolbarItems2[idx].Submenu);
			}
		}
	}
}
