/*
 * Abstract base for expression tree nodes, giving every node a Kind plus reflection-driven cloning
 * and structural comparison. CloneNode deep-copies each public read/write property that holds a
 * node, an ExpressionMetaData or a generic list, so subclasses need no cloning code. NodesEqual
 * walks the same properties to decide whether two trees match.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		// the nodes an expression is made of, which the WCF services' serializer writes and reads under this declared type
		[KnownType(typeof(BinaryNode)), KnownType(typeof(CaseItemNode)), KnownType(typeof(CaseNode)), KnownType(typeof(ConditionNode)), KnownType(typeof(FieldNode)), KnownType(typeof(FunctionNode)), KnownType(typeof(LiteralNode)), KnownType(typeof(PlaceHolderNode)), KnownType(typeof(QualifierNode)), KnownType(typeof(RegularExpressionNode)), KnownType(typeof(RelationshipNode)), KnownType(typeof(SelectionNode)), KnownType(typeof(SetNode)), KnownType(typeof(StoredExpressionNode)), KnownType(typeof(SubExpressionNode)), KnownType(typeof(TemplateNode)), KnownType(typeof(UnaryNode))]
		public abstract class ExpressionNode : IExpressionNode, ICloneable
		{
			/// <summary>
			/// The node classes BinaryNode, CaseItemNode, CaseNode and ConditionNode set this in
			/// their constructors.
			/// </summary>
			public NodeKind Kind { get; set; }

			object ICloneable.Clone()
			{
				return CloneNode();
			}

			/// <summary>
			/// Values in get-only properties, and strings, enums, arrays or non-generic lists, stay
			/// shared with the original; null values stay null.
			/// </summary>
			protected internal virtual ExpressionNode CloneNode()
			{
				var clone = (ExpressionNode)MemberwiseClone();
				foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
				{
					var value = property.GetValue(this);
					if (value is ExpressionNode node)
						property.SetValue(clone, node.CloneNode());
					else if (value is ExpressionMetaData expression)
						property.SetValue(clone, expression.Clone());
					else if (value is IList list && property.PropertyType.IsGenericType)
					{
						// The copy is a new instance of the property's declared list type, made by
						// its parameterless constructor; items that are not nodes are shared.
						var copy = (IList)Activator.CreateInstance(property.PropertyType);
						foreach (var item in list)
							copy.Add(item is ExpressionNode itemNode ? itemNode.CloneNode() : item);
						property.SetValue(clone, copy);
					}
				}
				return clone;
			}

			public bool ExpressionEquals(IExpressionNode other)
			{
				return NodesEqual(this, other);
			}

			/// <summary>
			/// Runtime types must match exactly, and order counts: two BinaryNodes with Left and
			/// Right swapped differ even for a symmetric operator. Strings are tested before
			/// IEnumerable because a string is enumerable too. Lists must match item by item in
			/// order.
			/// </summary>
			internal static bool NodesEqual(object a, object b)
			{
				if (ReferenceEquals(a, b))
					return true;
				if (a == null || b == null || a.GetType() != b.GetType())
					return false;
				if (a is ExpressionNode || a is ExpressionMetaData)
				{
					foreach (var property in a.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
					{
						// Of an ExpressionMetaData only Tree takes part, as in
						// ExpressionMetaData.ExpressionEquals.
						if (a is ExpressionMetaData && property.Name != nameof(ExpressionMetaData.Tree))
							continue;
						if (!NodesEqual(property.GetValue(a), property.GetValue(b)))
							return false;
					}
					return true;
				}
				if (a is string)
					return string.Equals((string)a, (string)b, StringComparison.Ordinal);
				if (a is IEnumerable enumerableA)
				{
					var listA = enumerableA.Cast<object>().ToList();
					var listB = ((IEnumerable)b).Cast<object>().ToList();
					return listA.Count == listB.Count && listA.Zip(listB, NodesEqual).All(x => x);
				}
				// Everything else, such as enum and numeric values, falls to object.Equals.
				return Equals(a, b);
			}
		}
	}
}
