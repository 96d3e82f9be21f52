/*
 * Rewrites metadata XML for an insert or an update so that content saved under an older database
 * revision gets the current shape. MetedataVersionUpgrade builds a fixed list of handlers and,
 * unless the revision is zero, hands one shared parameter holding the XML, revision and session to
 * each handler in list order. Handlers edit that XML in place, so each one sees the edits of those
 * before it. Each handler checks the revision and root element name itself and returns early when
 * it does not apply. ByRevision547 turns toolbar expression strings on Layout elements into parsed
 * expression elements, and ByRevision632 adds default FlexUploadListSettings to FlexUploadList
 * controls on Form elements.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.MetadataServices.Revisions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace SaaS.WebUI.MetadataServices
{

	public class MetedataVersionUpgrade
	{
		/// <summary>
		/// Handlers run in the order they are added here; since all of them change the same
		/// XElement, reordering them can change the result.
		/// </summary>
		private readonly List<MetedataVersionUpgradeHandler> _handlers = new List<MetedataVersionUpgradeHandler>();

		public MetedataVersionUpgrade()
		{
			_handlers.Add(new ByRevision547());
			_handlers.Add(new Revision592Handler());
			_handlers.Add(new ByRevision632());
		}

		public void UpgradeInsert(XElement insertXml, int dbRevision, ISessionContext sessionContext)
		{
			// Zero skips every handler; any other value goes through all handlers, which compare
			// it against their own thresholds.
			if(dbRevision == 0)
			{
				return;
			}
			var param = new MetedataVersionUpgradeParam
			{
				Xml = insertXml,
				DbRevision = dbRevision,
				SessionContext = sessionContext
			};
			// Nothing is returned; the upgrade is visible only through the changed insertXml.
			foreach(var handler in _handlers)
			{
				handler.HandleInsert(param);
			}
		}
		public void UpgradeUpdate(XElement updateXml, int dbRevision, ISessionContext sessionContext)
		{
			if (dbRevision == 0)
			{
				return;
			}
			var param = new MetedataVersionUpgradeParam
			{
				Xml = updateXml,
				DbRevision = dbRevision,
				SessionContext = sessionContext
			};
			foreach (var handler in _handlers)
			{
				handler.HandleUpdate(param);
			}
		}
	}

	/// <summary>
	/// Both methods get the XML to change in param.Xml and are expected to edit it in place rather
	/// than return a new tree.
	/// </summary>
	public abstract class MetedataVersionUpgradeHandler
	{
		public abstract void HandleInsert(MetedataVersionUpgradeParam param);

		public abstract void HandleUpdate(MetedataVersionUpgradeParam param);
	}

	public class ByRevision547 : MetedataVersionUpgradeHandler
	{
		public override void HandleInsert(MetedataVersionUpgradeParam param)
		{
			// Insert and update XML get the same conversion here.
			HandleUpdate(param);
		}

		public override void HandleUpdate(MetedataVersionUpgradeParam param)
		{
			// Revisions up to and including 547 are converted: 547 runs, 548 returns.
			if(param.DbRevision > 547)
			{
				return;
			}
			if (param.Xml.Name != "Layout") 
			{
				return; 
			}

			// Stays empty when the Layout has no ObjectType attribute, and is then passed as the
			// table reference to the parser and the standardizer.
			var tableRef = "";
			var tableRefAttr = param.Xml.Attribute("ObjectType");
			if(tableRefAttr != null)
			{
				tableRef = tableRefAttr.Value;
			}
			ProcessExpressionStr(param, tableRef, "DisabledExpression");
			ProcessExpressionStr(param, tableRef, "HiddenExpression");
		}

		private static void ProcessExpressionStr(MetedataVersionUpgradeParam param, string tableRef, string expType)
		{
			// Finds, for example, every DisabledExpressionStr element at any depth below Views and
			// Toolbars. ToList takes a snapshot first because the loop removes nodes from the tree
			// while it walks the results.
			var xmls = param.Xml.XPathSelectElements(".//Views//Toolbars//" + expType + "Str").ToList();
			foreach (var xml in xmls)
			{
				var ancestors = xml.Ancestors();
				// The first ancestor is the direct parent.
				var xmlParent = ancestors.ElementAt(0);

				// A parent named Updates means a change record with First and Second children:
				// Second goes into Deletes and First goes into Inserts. Element("First") or
				// Element("Second") being absent throws here.
				if (xmlParent.Name == "Updates")               
				{
					var xmlFirst = xml.Element("First").Value;
					var xmlSecond = xml.Element("Second").Value;
					// A nil placeholder is used when the string is empty, so Deletes and Inserts
					// each always get exactly one element per record.
					var firstNew = new XElement(expType, new XAttribute("nil", true)).ClrType(typeof(ExpressionMetaData));
					if (!string.IsNullOrEmpty(xmlFirst))
					{
						firstNew = MetadataStandardizer.NativeToStandardAnyObject(GetExpression(xmlFirst, tableRef, param.SessionContext), expType, default(AggregateType), tableRef);
					}
					var secondNew = new XElement(expType, new XAttribute("nil", true)).ClrType(typeof(ExpressionMetaData));
					if (!string.IsNullOrEmpty(xmlSecond))
					{
						secondNew = MetadataStandardizer.NativeToStandardAnyObject(GetExpression(xmlSecond, tableRef, param.SessionContext), expType, default(AggregateType), tableRef);
					}
					// Removing any existing expression under Updates keeps it from standing beside
					// the new Inserts and Deletes entries.
					var existingExpression = xmlParent.Element(expType);
					if(existingExpression != null)
					{
						existingExpression.Remove();
					}

					// Deletes and Inserts are siblings of the Updates element and are created
					// under the same parent when missing.
					var deletes = xmlParent.Parent.Element("Deletes");
					if(deletes == null)
					{
						deletes = new XElement("Deletes");
						xmlParent.Parent.Add(deletes);
					}
					deletes.Add(secondNew);

					var inserts = xmlParent.Parent.Element("Inserts");
					if(inserts == null)
					{
						inserts = new XElement("Inserts");
						xmlParent.Parent.Add(inserts);
					}
					inserts.Add(firstNew);
					xml.Remove();
					// An Updates element left with no children is dropped.
					if (!xmlParent.HasElements)
					{
						xmlParent.Remove();
					}
				}
				else
				{
					// Outside a change record the string is converted and placed beside itself,
					// replacing any existing expression. An empty string only removes the string
					// element and leaves any existing expression as it is.
					if(!string.IsNullOrEmpty(xml.Value))
					{
						var existingExpression = xmlParent.Element(expType);
						if (existingExpression != null)
						{
							existingExpression.Remove();
						}
						var exprNew = MetadataStandardizer.NativeToStandardAnyObject(GetExpression(xml.Value, tableRef, param.SessionContext), expType, default(AggregateType), tableRef);
						xmlParent.Add(exprNew);
					}
					xml.Remove();
				}
			}
		}

		/// <summary>
		/// Parses with detailed validation and suggestions turned off, in the toolbar-disabled
		/// evaluation context, for the given table reference. Returns null for an empty string,
		/// though ProcessExpressionStr checks for empty before calling.
		/// </summary>
		private static ExpressionMetaData GetExpression(string expression, string tableRef, ISessionContext sessionContext)
		{
			if (string.IsNullOrEmpty(expression))
			{
				return null;
			}
			var status = new ExpressionStatus.Status(sessionContext)
			{
				functionEvalContext = ExpressionFunction.EvalContext.toolbarDisabledExpression,
				doDetailedValidation = false,
				doSuggestions = false,
				tableRef = tableRef
			};
			return ExpressionParser2.ParseExpression(expression, null, status);
		}
	}

	public class ByRevision632 : MetedataVersionUpgradeHandler
	{
		public override void HandleInsert(MetedataVersionUpgradeParam param)
		{
			// Revisions up to and including 632 are upgraded.
			if (param.DbRevision > 632)
			{
				return;
			}
			if (param.Xml.Name != "Form")
			{
				return;
			}
			// Matches only Control elements directly under a Controls child of the Form.
			var controlElements = param.Xml.XPathSelectElements("./Controls/Control/.");
			foreach (var control in controlElements)
			{
				var catElem = control.Element("Category");
				var catName = catElem?.Value;
				// The lowercase comparison matches any casing, for example "FlexUploadList".
				if (!string.IsNullOrEmpty(catName) && catName.ToLowerInvariant() == "flexuploadlist")
				{
					var flexUploadListSettings = control.Element("FlexUploadListSettings");
					// Controls that already have settings are left untouched, so running the
					// upgrade twice adds nothing.
					if (flexUploadListSettings == null)
					{
						flexUploadListSettings = new XElement("FlexUploadListSettings");
						flexUploadListSettings.Add(new XAttribute("AggregateType", "Object"));
						control.Add(flexUploadListSettings);

						var xCreatedBy = new XElement("Field1Name", "CreatedBy");
						xCreatedBy.Add(new XAttribute("CLR_Type", "System.String"));
						var xLastModDateTime = new XElement("Field2Name", "LastModDateTime");
						xLastModDateTime.Add(new XAttribute("CLR_Type", "System.String"));
						var xAllowEditingFileName = new XElement("AllowEditingFileName", "false");
						xAllowEditingFileName.Add(new XAttribute("CLR_Type", "System.Boolean"));
						// Only the insert path adds AllowURLInAttachment; both update paths add
						// the first three settings only.
						var xAllowURLInAttachment = new XElement("AllowURLInAttachment", "false");
						xAllowURLInAttachment.Add(new XAttribute("CLR_Type", "System.Boolean"));
						flexUploadListSettings.Add(xCreatedBy);
						flexUploadListSettings.Add(xLastModDateTime);
						flexUploadListSettings.Add(xAllowEditingFileName);
						flexUploadListSettings.Add(xAllowURLInAttachment);
					}
				}
			}
		}
		public override void HandleUpdate(MetedataVersionUpgradeParam param)
		{
			if (param.DbRevision > 632)
			{
				return;
			}
			if (param.Xml.Name != "Form")
			{
				return;
			}
			// Controls newly inserted by an update record are handled like controls of a full
			// insert.
			var controlElements = param.Xml.XPathSelectElements("./Updates/Controls/Inserts/Control/.");
			foreach (var control in controlElements) 
			{
				var catElem = control.Element("Category");
				var catName = catElem?.Value;
				if (!string.IsNullOrEmpty(catName) && catName.ToLowerInvariant() == "flexuploadlist")
				{
					var flexUploadListSettings = control.Element("FlexUploadListSettings");
					if(flexUploadListSettings == null)
					{
						flexUploadListSettings = new XElement("FlexUploadListSettings");
						flexUploadListSettings.Add(new XAttribute("AggregateType", "Object"));
						control.Add(flexUploadListSettings);

						var xCreatedBy = new XElement("Field1Name", "CreatedBy");
						xCreatedBy.Add(new XAttribute("CLR_Type", "System.String"));
						var xLastModDateTime = new XElement("Field2Name", "LastModDateTime");
						xLastModDateTime.Add(new XAttribute("CLR_Type", "System.String"));
						var xAllowEditingFileName = new XElement("AllowEditingFileName", "false");
						xAllowEditingFileName.Add(new XAttribute("CLR_Type", "System.Boolean"));
						flexUploadListSettings.Add(xCreatedBy);
						flexUploadListSettings.Add(xLastModDateTime);
						flexUploadListSettings.Add(xAllowEditingFileName);
					}
				}
			}
			// Modified controls carry their changes in an Updates child, and the category is read
			// from its First value.
			var controlElementsForUpdate = param.Xml.XPathSelectElements("./Updates/Controls/Updates/Control/.");
			foreach (var control in controlElementsForUpdate)
			{
				var tabsUpdates = control.Element("Updates"); 
				if (tabsUpdates != null)
				{
					var catElem = tabsUpdates.Element("Category");
					if (catElem != null)
					{
						var catName = catElem.Element("First")?.Value;
						if (!string.IsNullOrEmpty(catName) && catName.ToLowerInvariant() == "flexuploadlist")
						{
							// New settings are placed inside the control's Inserts element, which
							// is created if missing. The children are added after the attach;
							// because this is the same object, they still appear in the tree.
							var flexUploadListSettings = control.Element("FlexUploadListSettings");
							if (flexUploadListSettings == null)
							{
								flexUploadListSettings = new XElement("FlexUploadListSettings");
								flexUploadListSettings.Add(new XAttribute("AggregateType", "Object"));
								var inserts = control.Element("Inserts");
								if (inserts == null)
								{
									inserts = new XElement("Inserts");
									control.Add(inserts);
								}
								inserts.Add(flexUploadListSettings);
								var xCreatedBy = new XElement("Field1Name", "CreatedBy");
								xCreatedBy.Add(new XAttribute("CLR_Type", "System.String"));
								var xLastModDateTime = new XElement("Field2Name", "LastModDateTime");
								xLastModDateTime.Add(new XAttribute("CLR_Type", "System.String"));
								var xAllowEditingFileName = new XElement("AllowEditingFileName", "false");
								xAllowEditingFileName.Add(new XAttribute("CLR_Type", "System.Boolean"));
								flexUploadListSettings.Add(xCreatedBy);
								flexUploadListSettings.Add(xLastModDateTime);
								flexUploadListSettings.Add(xAllowEditingFileName);
							}
						}
					}
				}
			}
		}
	}

}
