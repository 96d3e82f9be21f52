/*
 * Settable bag of inputs for working with an expression. It holds the expression text and its JSON
 * form, several table refs and designators, a field name, type and record id, and flags for
 * detailed validation, transformations, field checks and suggestions. It also carries an
 * evaluation context, a business rule configuration and a list of form field parameter models. It
 * has no logic of its own.
 */
using System.Collections.Generic;
using DataLayer;

namespace MetaDataDefinition.Revisions.R1
{
	public class ExpressionData
	{
		public string Expression { get; set; }
		public string ExpressionJson { get; set; }
		public string TableRef { get; set; }
		public string OtherTableRef { get; set; }
		public string OuterTableRef { get; set; }
		public string FieldTableRef { get; set; }
		public string OtherTableDesignator { get; set; }
		public string OtherFieldDesignator { get; set; }
		public string FieldName { get; set; }
		public string FieldType { get; set; }
		public string RecId { get; set; }
		public bool DoDetailedValidation { get; set; }
		public bool DoTransformations { get; set; }
		public bool DoNotCheckOtherFields { get; set; }
		public bool DoNotCheckFields { get; set; }
		public bool DoSuggestions { get; set; }
		public ExpressionFunction.EvalContext EvalContext { get; set; }
		public ExpressionFunction.BusinessRuleConfiguration BusinessRuleConfiguration { get; set; }
		public List<HEAT.ServiceCatalog.Models.ServiceReqTemplateParam.scServiceReqTemplateParam> FormFields { get; set; }
	}
}
