/*
 * Rewrites form metadata XML so that condition expressions on FormLinkFieldOnCondition controls
 * are replaced by their TransposeExpressionMetaData result. Inserts change the form object and
 * re-serialize the whole form into the XML. Updates rewrite only the matching condition entries in
 * the patch. Both methods return the transposed expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices.Revisions
{
    public static class Revision592Helper
	{
		/// <summary>
		/// Matches ConditionExpression elements one level under updated or inserted Control
		/// entries. The element between Control and ConditionExpression is the key node that
		/// ProcessUpdate inspects.
		/// </summary>
		public const string FormLinkControlWithConditionXPath =
			"Updates/Controls/Updates/Control/*/ConditionExpression | Updates/Controls/Inserts/Control/*/ConditionExpression";

		public static List<ExpressionMetaData> ProcessInsert(XElement xml, FormMetaData formMeta, ISessionContext sessionContext)
		{
			var conditionExpressions = new List<ExpressionMetaData>();

			foreach (var formLinkFieldOnConditionControlMetaData in formMeta.Controls.Select(kvp => kvp.Value).Where(c => c.Category == FormControlCategory.FormLinkFieldOnCondition).Cast<FormLinkFieldOnConditionControlMetaData>())
			{
				if (formLinkFieldOnConditionControlMetaData.ConditionExpression != null)
				{
					var conditionExpression = formLinkFieldOnConditionControlMetaData.ConditionExpression.TransposeExpressionMetaData();
					// The transposed expression is stored back on the control so that the
					// serialization below writes it.
					formLinkFieldOnConditionControlMetaData.ConditionExpression = conditionExpression;
					conditionExpressions.Add(conditionExpression);
				}
			}

			var dbFormMeta = MetadataStandardizer.NativeToStandardAnyObject(formMeta, "Form");
			// RemoveNodes drops only child content, so the attributes of xml are kept while the
			// serialized form's elements are moved in. ToArray snapshots those elements before
			// they are detached.
			xml.RemoveNodes();
			foreach (var anotherXmlElement in dbFormMeta.Elements().ToArray())
			{
				anotherXmlElement.Remove();
				xml.Add(anotherXmlElement);
			}

			return conditionExpressions;
		}

		public static List<ExpressionMetaData> ProcessUpdate(
			XElement sourceXml,
			string xpath,
			FormMetaData oldInstance,
			FormMetaData patchedInstance,
			ISessionContext sessionContext)
		{
			var conditionExpressions = new List<ExpressionMetaData>();
			// ToArray takes a snapshot because the loop removes and adds nodes in the same tree.
			var updateNodes = sourceXml.XPathSelectElements(xpath).ToArray();
			foreach (var valueNode in updateNodes)
			{
				var keyNode = valueNode.Parent;
				if (!"Deletes".Equals(keyNode.Name.ToString(), System.StringComparison.OrdinalIgnoreCase))
				{
					var controlId = Convert.ToString(valueNode.Parent?.Parent?.Attribute("FRS_ID")?.Value);
					// The control is read from the patched instance, so the condition reflects the
					// patch. Controls missing there or of another category are skipped.
					if (patchedInstance.Controls.TryGetValue(controlId, out var patchedControlMetaData) &&
						patchedControlMetaData.Category == FormControlCategory.FormLinkFieldOnCondition)
					{
						var patchedFormLinkFieldOnConditionControl = (FormLinkFieldOnConditionControlMetaData)patchedControlMetaData;
						if (patchedFormLinkFieldOnConditionControl.ConditionExpression != null)
						{
							var conditionExpression = patchedFormLinkFieldOnConditionControl.ConditionExpression.TransposeExpressionMetaData();
							conditionExpressions.Add(conditionExpression);

							var dbFieldMetaDataXml = conditionExpression.NativeToStandardAnyObject("ConditionExpression");

							var keyContainer = keyNode.Parent;
							// On the Control element, the key node is replaced by a Deletes entry
							// holding an empty ConditionExpression, followed by an Inserts entry
							// holding the transposed expression.
							keyNode.Remove();
							keyContainer.Add(new XElement("Deletes", new XElement("ConditionExpression")));
							keyContainer.Add(new XElement("Inserts", dbFieldMetaDataXml));
							keyNode.Add(dbFieldMetaDataXml);
						}
					}
				}
			}

			return conditionExpressions;
		}
	}
}
