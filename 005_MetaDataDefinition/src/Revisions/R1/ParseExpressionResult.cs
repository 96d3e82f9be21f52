/*
 * Result of parsing an expression: the input ExpressionData, the parsed expression and its text,
 * and error details. Only the second constructor sets anything. HasError, ErrorMessages and errors
 * are separate properties that whoever fills the result sets one by one.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class ParseExpressionResult
	{
		public ParseExpressionResult()
		{
		}

		public ParseExpressionResult(ExpressionData expressionData)
		{
			ExpressionData = expressionData;
		}

		public ExpressionData ExpressionData { get; set; }
		public ExpressionMetaData Expression { get; set; }
		public string ExpressionText { get; set; }
		public bool HasError { get; set; }
		public List<global::SaaS.Shared.ParserStatus.ErrorMessage> ErrorMessages { get; set; }
		public string errors { get; set; }
	}
}
