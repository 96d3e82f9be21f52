/*
 * Metadata of one expression: its node tree, the field refs it uses, source text, name,
 * description and validation status, with read-only interface views of the same tree and list.
 * Clone deep-copies the tree and FieldRefs, Parse builds an instance from text, and
 * ExpressionEquals compares trees alone.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData : IExpressionMetaData, System.ICloneable
	{
		public ExpressionNode Tree { get; set; }
		public List<string> FieldRefs { get; set; }
		public string Source { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool IsFullExpression { get; set; }
		public ExpressionValidationStatus ValidationStatus { get; set; }

		IExpressionNode IExpressionMetaData.Tree => Tree;
		IReadOnlyList<string> IExpressionMetaData.FieldRefs => FieldRefs;

		/// <summary>
		/// FieldRefs starts as an empty list in both constructors, so callers can add to it at
		/// once.
		/// </summary>
		public ExpressionMetaData()
		{
			FieldRefs = new List<string>();
		}

		public ExpressionMetaData(ExpressionNode tree)
		{
			Tree = tree;
			FieldRefs = new List<string>();
		}

		public object Clone()
		{
			// MemberwiseClone shares strings and flags; replacing Tree and FieldRefs keeps edits
			// to the clone away from the original.
			var clone = (ExpressionMetaData)MemberwiseClone();
			clone.Tree = Tree?.CloneNode();
			if (FieldRefs != null)
				clone.FieldRefs = new List<string>(FieldRefs);
			return clone;
		}

		// an expression of the table's fields (IsClosed = 0), which the parser reads in its $( ) form (anything else as a literal)
		// with the table's metadata of the request's session
		public static ExpressionMetaData Parse(string tableRef, string expression)
		{
			// Text not already starting with '$(' is wrapped, so 'Status' becomes '$(Status)';
			// expression must not be null.
			expression = expression.TrimStart().StartsWith("$(") ? expression : "$(" + expression + ")";
			// With no current request, or no session item, null is passed to the parser.
			var session = System.Web.HttpContext.Current?.Items[SaaS.WebUI.ContextConst.SessionContext] as DataLayer.ISessionContext;
			return DataLayer.ExpressionParser2.ParseExpression(expression, new DataLayer.ExpressionStatus.Status(session, tableRef));
		}

		/// <summary>
		/// Name, Source and the other fields are ignored. Two null trees count as equal, and a null
		/// other as unequal.
		/// </summary>
		public bool ExpressionEquals(IExpressionMetaData other)
		{
			if (other == null)
				return false;
			return ExpressionNode.NodesEqual(Tree, other.Tree);
		}
	}
}
