/*
 * Renders expression trees as indented text between two ◆ lines, for inspecting parsed
 * expressions. Each public Dump extension creates a fresh DumperState, which walks the tree
 * recursively and appends to one StringBuilder. Indentation comes from a depth counter that every
 * Dump raises on entry and lowers on each exit. Field nodes are resolved against the enclosing
 * expression's FieldRefs, and node objects are tracked by identity so a node reached a second time
 * is printed as a cycle marker instead of being expanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using SaaS.Shared.Collections.Extensions;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using static MetaDataDefinition.Revisions.R1.QuerySyntax.QuerySyntaxUtility;

namespace DataLayer.Expressions
{
	public static class ExpressionDumper
	{

		/// <summary>
		/// Each call gets its own DumperState, so ids and indentation do not carry over between
		/// dumps.
		/// </summary>
		public static string Dump(this IExpressionNode node)
		{
			var dumperState = new DumperState();
			dumperState.Dump(node);
			return $"◆\n{dumperState.Result()}\n◆";
		}

		public static string Dump(this IExpressionMetaData expr)
		{
			var dumperState = new DumperState();
			dumperState.Dump(expr);
			return $"◆\n{dumperState.Result()}\n◆";
		}

		/// <summary>
		/// Holds the output buffer, the indentation depth, the FieldRefs of the expression being
		/// dumped and the identity-to-id map; one instance serves one dump.
		/// </summary>
		class DumperState
		{
			/// <summary>
			/// FieldRefs of the expression currently being dumped; it stays null when a bare node
			/// is dumped, so Field nodes then print only their index.
			/// </summary>
			IReadOnlyList<string> _fieldRefs = default;

			/// <summary>
			/// Maps ObjectIDGenerator's long ids to a compact counter that starts at 1.
			/// </summary>
			Dictionary<long, int> _ids = new Dictionary<long, int>();
			int _id = 1;

			readonly ObjectIDGenerator objIdGenerator = new ObjectIDGenerator();
			/// <summary>
			/// The first time an object is seen it gets the next id and the method returns false;
			/// later calls for the same instance return true with the earlier id, e.g. A gets 1, B
			/// gets 2, then A again returns true with 1.
			/// </summary>
			public bool GetOrCreateId(object obj, out int id)
			{
				var newId = objIdGenerator.GetId(obj, out var firstOccurence);
				if (firstOccurence)
				{
					_ids.Add(newId, _id);
					id = _id++;
					return false;
				}

				id = _ids[newId];
				return true;
			}

			readonly StringBuilder sb = new StringBuilder();
			/// <summary>
			/// Starting at 1 indents top-level lines by two spaces; each nested Dump adds two more.
			/// </summary>
			int _depth = 1;

			public string Result()
			{
				return sb.ToString();
			}

			public void Dump(IExpressionMetaData expr, string rel = null)
			{
				sb.Append(' ', _depth * 2);
				_depth++;
				if (rel != null)
				{
					sb.AppendFormat("{0}⊲  ", rel);
				}

				if (expr == null)
				{
					sb.AppendLine("null");
					_depth--;
					return;
				}

				sb.AppendFormat("Expression \"{0}\" {1}{2}\n", expr.Name, expr.ValidationStatus, expr.IsFullExpression ? " full" : null);

				int n = 0;
				foreach (var fr in expr.FieldRefs)
				{
					sb.Append(' ', _depth * 2);
					sb.AppendFormat("{0}: {1}\n", n++, fr);
				}

				// Saved and restored around the tree walk so an inner expression's field list does
				// not stay in effect for the outer one.
				var oldFieldRefs = _fieldRefs;
				_fieldRefs = expr.FieldRefs;
				Dump(expr.Tree, "Expr");
				_fieldRefs = oldFieldRefs;

				_depth--;
			}

			/// <summary>
			/// Quotes strings and escapes quote, newline, carriage return and tab, so a"b prints as
			/// "a\"b"; null prints as null, and other values use ToString.
			/// </summary>
			static string ToImage(object value)
			{
				if (value == null)
				{
					return "null";
				}

				if (value is string s)
				{
					return "\"" + s.Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"";
				}

				return value.ToString();
			}

			/// <summary>
			/// Maps each decimal digit to the Unicode subscript digit at 0x2080 plus its value, so
			/// 12 becomes ₁₂.
			/// </summary>
			static string ToSubscript(int i)
			{
				return i.ToString().JoinAsString(c => ((char)((int)c - (int)'0' + 0x2080)).ToString());
			}

			void Dump<T>(IList<T> nodes, string rel = null)
				where T : IExpressionNode
			{
				// A null list prints nothing, while each element, including a null one, gets its
				// own line labelled with rel.
				nodes?.ForEach(i => Dump(i, rel));
			}

			public void Dump(IExpressionNode node, string rel = null)
			{
				// Indentation is written before the depth increment, so this node's line sits at
				// the caller's level and its children one step deeper; every return path lowers
				// depth again.
				sb.Append(' ', _depth * 2);
				_depth++;
				if (rel != null)
				{
					sb.AppendFormat("{0}⊲  ", rel);
				}

				if (node == null)
				{
					sb.AppendLine("null");
					_depth--;
					return;
				}

				// Identity is checked after the kind is printed, so a repeated node shows its kind
				// followed by the cycle marker and its children are not walked again; this holds
				// for a node shared by two parents as well as for a true cycle.
				var objId = GetOrCreateId(node, out var id);
				sb.AppendFormat("{0} ", node.Kind);
				if (objId)
				{
					sb.AppendFormat($"***** Cycle *****\n");
					_depth--;
					return;
				}

				switch (node.Kind)
				{
					case NodeKind.Literal:
						var literal = (LiteralNode)node;
						sb.AppendFormat("{0}{1}{2}\n", ToImage(literal.Value), literal.IsHex ? " hex" : null, literal.IsVerbatimText ? " verbatim" : null);
						break;
					case NodeKind.Field:
						var fld = (FieldNode)node;
						// The field name is shown only when FieldRefs are set and the index is in
						// range, e.g. index 1 with refs [A, B] prints "1 B"; otherwise only the
						// index appears.
						sb.AppendFormat("{0} {1}\n", fld.FieldIndex, _fieldRefs != null && fld.FieldIndex >= 0 && fld.FieldIndex < _fieldRefs.Count ? _fieldRefs[fld.FieldIndex] : null);
						Dump(fld.Details, "Details");
						break;
					case NodeKind.Relationship:
						var relationship = (RelationshipNode)node;
						switch (relationship.RelationshipKind)
						{
							case RelationshipKind.InSubtype:
								sb.AppendFormat("[{0}#{1}.{2}] {3}\n", relationship.TypeName, relationship.SubtypeName, relationship.Tag, (Enum.GetName(typeof(ConstraintType), relationship.ConstraintType)));
								break;
							case RelationshipKind.RelationshipsInSubtype:
								sb.AppendFormat("[^{0}#{1}] {2}\n", relationship.TypeName, relationship.SubtypeName, (Enum.GetName(typeof(ConstraintType), relationship.ConstraintType)));
								break;
							case RelationshipKind.RelationshipTargets:
								sb.AppendFormat("[{0}:{1}->] {2} {3}\n", relationship.TypeName, relationship.SubtypeName, relationship.Tag, (Enum.GetName(typeof(ConstraintType), relationship.ConstraintType)));
								break;
							case RelationshipKind.Link:
								sb.AppendFormat("[link:{0}] {1}\n", relationship.Field, Enum.GetName(typeof(ConstraintType), relationship.ConstraintType));
								break;
							case RelationshipKind.Join:
								sb.AppendFormat("[join:{0}] {1}\n", relationship.Field, Enum.GetName(typeof(ConstraintType), relationship.ConstraintType));
								break;
							default:
								sb.AppendFormat("[{0}] {1}\n", relationship.RelationshipKind, Enum.GetName(typeof(ConstraintType), relationship.ConstraintType));
								break;
						}
						Dump(relationship.Context, "Context");
						Dump(relationship.Constraint, "Constraint");
						break;
					case NodeKind.Selection:
						var sel = (SelectionNode)node;
						// A # inside the subselector is escaped as \# so it cannot be confused
						// with the # that separates it from the selector.
						sb.AppendFormat("{0}{1}, {2}\n", sel.Selector, sel.SubSelector == null ? null : "#" + sel.SubSelector.Replace("#", "\\#"), sel.IsObjectSelector ? "OBJ" : null);
						Dump(sel.Container, "Container");
						Dump(sel.Qualifiers, "Qualifier");
						break;
					case NodeKind.Qualifier:
						var qual = (QualifierNode)node;
						sb.AppendFormat("{0}\n", qual.QualifierName);
						Dump(qual.Arguments, "Arg");
						break;
					case NodeKind.Condition:
						var cond = (ConditionNode)node;
						sb.AppendLine();
						Dump(cond.Condition, "Condition");
						Dump(cond.WhenTrue, "WhenTrue");
						Dump(cond.WhenFalse, "WhenFalse");
						break;
					case NodeKind.Case:
						var caseNode = (CaseNode)node;
						sb.AppendLine();
						Dump(caseNode.CaseValue, "Value");
						Dump(caseNode.WhenItems, "WhenTrue");
						Dump(caseNode.ElseAction, "Else");
						break;
					case NodeKind.CaseItem:
						var caseItem = (CaseItemNode)node;
						sb.AppendLine();
						Dump(caseItem.PatternsOrValues, "Value");
						Dump(caseItem.WhenAction, "when");
						break;
					case NodeKind.Unary:
						var unary = (UnaryNode)node;
						sb.AppendFormat("{0}\n", unary.Op);
						Dump(unary.Arg, "Arg");
						break;
					case NodeKind.Binary:
						var binary = (BinaryNode)node;
						sb.AppendFormat("{0}\n", binary.Op);
						Dump(binary.Left, "Left");
						Dump(binary.Right, "Right");
						break;
					case NodeKind.Set:
						var set = (SetNode)node;
						sb.AppendLine();
						Dump(set.SetValues, "Value");
						break;
					case NodeKind.Function:
						var functionCall = (FunctionNode)node;
						sb.AppendFormat("{0}{1}\n", functionCall.FunctionName, functionCall.IsMethod ? " method" : null);
						Dump(functionCall.Arguments, "Arg");
						break;
					case NodeKind.SubExpression:
						sb.AppendLine();
						var subExpression = (SubExpressionNode)node;
						Dump(subExpression.Expr, "Expr");
						break;
					case NodeKind.RegularExpression:
						var re = (RegularExpressionNode)node;
						sb.AppendFormat("/{0}/{1}\n", re.Value, re.Flags);
						break;
					case NodeKind.PlaceHolder:
						var ph = (PlaceHolderNode)node;
						sb.AppendLine();
						Dump(ph.Argument, "Argument");
						break;
					// Unrecognised kinds are labelled, but their children are not dumped.
					default:
						sb.AppendFormat("*** Unknown node kind {0} ***\n", node.Kind.ToString());
						break;
				}

				_depth--;
			}
		}

	}
}
