/*
 * Lets a reference name a record either by its id or by a condition over a table. Equality,
 * hashing and text form treat the two kinds separately.
 */
using System;
using System.Xml.Serialization;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.AbsoluteReferences
{
	/// <summary>
	/// Represent ObjectReference with extra properties to make
	/// </summary>
	public class AbsoluteObjectReference: ObjectReference
	{
		/// <summary>
		/// Null for id-based references. When set, the reference means whichever row of TableRef
		/// matches this expression.
		/// </summary>
		public readonly IExpressionNode Condition;

		/// <summary>
		/// Create absolute reference to existing object
		/// </summary>
		public AbsoluteObjectReference(string tableRef, string recId) : base(tableRef, recId)
		{			
		}

		/// <summary>
		/// Passes a null id to the base, so a condition reference carries no Id, and IsRecId is
		/// false once Condition is non-null.
		/// </summary>
		public AbsoluteObjectReference(string tableRef, IExpressionNode condition) : this(tableRef, (string)null)
		{
			Condition = condition;
		}

		public bool IsRecId { get { return Condition == null; } }

		public override bool Equals(object obj)
		{
			AbsoluteObjectReference objReference = obj as AbsoluteObjectReference;
			if (objReference == null)
				return false;

			// Table names compare case-insensitively, so "Orders" matches "orders". Ids compare
			// exactly.
			if (!String.Equals(TableRef, objReference.TableRef, StringComparison.OrdinalIgnoreCase))
				return false;

			if (IsRecId)
				return String.Equals(Id, objReference.Id);

			if (Condition == null || objReference.Condition == null)
				return Condition == objReference.Condition;

			return (Condition as ExpressionMetaData.ExpressionNode).Equals(objReference.Condition as ExpressionMetaData.ExpressionNode);
		}

		public override int GetHashCode()
		{
			int objectHashcode;
			if (Id != null)
				objectHashcode = Id.GetHashCode();
			else
				objectHashcode = Condition.GetHashCode();

			return TableRef.GetHashCode() ^ objectHashcode;
		}

		public override string ToString()
		{
			// Gives "table:id" for id references, or "table:" followed by the condition as printed
			// by ExpressionPrinter.
			return TableRef + ":" + (IsRecId ? Id : ExpressionPrinter.ExpressionNodeToString(Condition, null, Int32.MaxValue));
		}
	}
}
