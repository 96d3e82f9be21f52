/*
 * Settings for an action that runs the action named by ChildActionId on records reached through
 * ChildTableRef and RelationshipTag, with a filter kept both as text and as an expression.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class RunForChildActionMetaData : QuickActionMetaData, IRunForChildActionMetaData, IChildTableRefMetaData
	{
		public string ChildTableRef { get; set; }
		public string RelationshipTag { get; set; }
		public string ChildActionId { get; set; }
		public string ChildFilter { get; set; }
		public ExpressionMetaData ChildFilterExpr { get; set; }

		/// <summary>
		/// The read-only interface gets the same expression object.
		/// </summary>
		IExpressionMetaData IRunForChildActionMetaData.ChildFilterExpr => ChildFilterExpr;
	}
}
