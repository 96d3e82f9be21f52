/*
 * Turns a tree of SQL expression nodes into SQL text. SQLExpression holds the root in Tree, and
 * ToSQLText walks it recursively through NodeToSQLText. The walk reads a static operator table for
 * precedence rank, negated counterpart, text image and whether the operator yields a predicate. A
 * pending "not" flag is pushed down the tree rather than written as NOT, and predicates and values
 * are converted into each other where the context needs the other form. SQLFunction describes how
 * a function call is written, either as name(args) or by substituting @N markers in a pattern.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using DataLayer.SimpleParser;
using MetaDataDefinition;
using System.Linq;
using DataLayer.Expressions;
using DataLayer.SqlImplementation;

namespace DataLayer {
	public class SQLExpression {

		/// <summary>
		/// Limit on recursion. NodeToSQLText and IsSearchCondition each raise the running count and
		/// throw past it; array elements and calculated fields pass the count on, so nested
		/// expressions share one budget.
		/// </summary>
		private const int MaximumCallDepth = 150;

		#region Nested classes: SQLNode...

		/// <summary>
		/// Kinds of SQL expressions nodess
		/// </summary>
		public enum NodeKind {
			Literal,
			Field,
			Unary,
			Binary,
			In,
			Between,
			Count,
			Condition,
			Function,
			Array
		}
		/// <summary>
		/// Order matters: NodeToSQLText tests Op &lt;= NotEqual to catch exactly Equal and
		/// NotEqual, so those two must stay first, and None must stay above them because
		/// non-operator nodes carry None.
		/// </summary>
		public enum Operator {
			// binary
			Equal, NotEqual,
			Less, LessOrEqual,
			Greater, GreaterOrEqual,
			Mul, Div,
			Add, Sub,
			Like, NotLike, Concat,
			And, Or,
			// unary
			Not, UnaryMinus, IsNull, IsNotNull,
			// other
			None, Mod, Constrains,

			// bitwise
			BitwiseAnd, BitwiseOr, BitwiseXor,
			LeftShift, RightShift, Complement
		}
		/// <summary>
		/// Declaration order is precedence, tighter first. A child whose rank is greater than its
		/// parent's rank gets parentheses; for example, an Add (3) under a Mult (2) becomes "(a +
		/// b)". Outer is the largest, so a top-level node is never wrapped.
		/// </summary>
		enum Rank {
			None, Complement, Mult, Add, Comp, Bool, Not, And, Or, Assign, Outer
		}
		/// <summary>
		/// Negation names the operator whose Image is written instead of this one when a pending
		/// not reaches the operator; IsSearchCondition marks operators that produce a predicate
		/// rather than a value.
		/// </summary>
		class OpInfo {
			public Rank Rank;
			public Operator Negation;
			public string Image;
			public bool IsSearchCondition = false;
		}
		/// <summary>
		/// Filled once by the static constructor; NodeToSQLText looks up every node's Op here,
		/// including None for nodes without an operator, which gives them Rank.None.
		/// </summary>
		static ReadOnlyDictionary<Operator, OpInfo> _opInfo;

		 /// <summary>
		/// Base node of an SQL expression
		/// </summary>
		public abstract class SQLNode {
			/// <summary>
			/// Node type
			/// </summary>
			public NodeKind Kind;
			/// <summary>
			/// Node operator
			/// </summary>
			public Operator Op;

			/// <summary>
			/// Op starts as None; only the unary and binary node constructors overwrite it.
			/// </summary>
			internal SQLNode(NodeKind k) {
				this.Kind = k; this.Op = Operator.None;
			}
		}

		/// <summary>
		/// Literal node
		/// </summary>
		public class LiteralSQLNode : SQLNode {
			public object Value;

			public LiteralSQLNode(object v) : base(NodeKind.Literal) {
				this.Value = v;
			}
		}
		/// <summary>
		/// Field node
		/// </summary>
		public class FieldSQLNode : SQLNode {
			public string FieldName;
			public string TableKey;
			/// <summary>
			/// When set, the field is written by expanding this expression in place of the column
			/// name, and IsSearchCondition follows this expression's tree.
			/// </summary>
			public SQLExpression CalculatedField = null;

			/// <summary>
			/// With a non-empty table key the field is written as "key.name", otherwise as the bare
			/// name.
			/// </summary>
			public FieldSQLNode(string f, string t) : base(NodeKind.Field) {
				this.FieldName = f; this.TableKey = t;
			}

			public FieldSQLNode(string f) : this(f, null) {
			}
		}
		/// <summary>
		/// Unary operation node
		/// </summary>
		public class UnarySQLNode : SQLNode {
			public SQLNode Arg;

			public UnarySQLNode(Operator op, SQLNode a) : base(NodeKind.Unary) {
				this.Op = op; this.Arg = a;
			}
		}
		/// <summary>
		/// Binary operation node
		/// </summary>
		public class BinarySQLNode : SQLNode {
			public SQLNode Left;
			public SQLNode Right;

			public BinarySQLNode(Operator op, SQLNode left, SQLNode right) : base(NodeKind.Binary) {
				this.Op = op; this.Left = left; this.Right = right;
			}
		}
		/// <summary>
		/// Between node
		/// </summary>
		public class BetweenSQLNode : SQLNode {
			public SQLNode Argument;
			public SQLNode Start;
			public SQLNode End;

			public BetweenSQLNode(SQLNode arg, SQLNode start, SQLNode end) : base(NodeKind.Between) {
				Argument = arg; Start = start; End = end;
			}
		}
		/// <summary>
		/// Node for operation IN with list or subquery
		/// </summary>
		public class InSQLNode : SQLNode {
			/// <summary>
			/// Exactly one source is set by each constructor: List, Array or SubQuery; the other
			/// two stay null, so List is null for array or subquery nodes.
			/// </summary>
			public SQLNode Arg;
			public bool Not;
			private List<object> List;
			public ArraySQLNode Array = null;
			private Query SubQuery;

			public InSQLNode(bool not, SQLNode arg, List<object> lst) : base(NodeKind.In) {
				this.Arg = arg; this.Not = not; this.List = lst;
			}

			public InSQLNode(bool not, SQLNode arg, ArraySQLNode array) : base(NodeKind.In) {
				this.Arg = arg; this.Not = not; this.Array = array;
			}

			public InSQLNode(bool not, SQLNode arg, Query subQuery) : base(NodeKind.In) {
				this.Arg = arg; this.Not = not; this.SubQuery = subQuery;
			}
			/// <summary>
			/// Starts a fresh depth count at zero.
			/// </summary>
			public void GetValues(SQLText sql) {
				GetValues(sql, 0);
			}

			/// <summary>
			/// Writes only the contents of the parentheses; the caller writes "IN (" and ")". A
			/// subquery is checked first, then the array; list values become comma-separated
			/// parameters.
			/// </summary>
			public void GetValues(SQLText sql, int callDepth = 0) {
				if (this.SubQuery != null) { sql.AddText(this.SubQuery.GetSQL()); return; }
				if (this.Array != null) {
					Array.GetValues(sql, callDepth);
				} else {
					int n = 0;
					foreach (object ob in this.List) {
						if (n > 0) sql.AddText(",");
						sql.AddParameter(ob);
						n++;
					}
				}
			}

			/// <summary>
			/// For a subquery node the SubQuery test short-circuits, so the null List is never
			/// read.
			/// </summary>
			public bool IsEmpty() {
				if (this.Array != null) return this.Array.IsEmpty();
				return (this.SubQuery == null && this.List.Count == 0);
			}

			/// <summary>
			/// A list holding just one null is reported separately so NodeToSQLText can write IS
			/// NULL instead of IN (NULL), which under SQL comparison rules never matches.
			/// </summary>
			public bool IsNullList() {
				if (this.Array != null) return this.Array.IsNullList();
				return (this.SubQuery == null && this.List.Count == 1 && this.List[0] == null);
			}
		}
		/// <summary>
		/// Node for array-valued operations
		/// </summary>
		public class ArraySQLNode : SQLNode {

			public readonly List<SQLNode> Elements;

			public ArraySQLNode(List<SQLNode> elements) : base(NodeKind.Array) {
				this.Elements = elements;
			}

			/// <summary>
			/// Each element is written at Rank.Outer, so it is never parenthesised, and as a plain
			/// value, with commas between elements and the shared depth count passed on.
			/// </summary>
			public void GetValues(SQLText sql, int callDepth) {
				int n = 0;
				foreach (var ob in this.Elements) {
					if (n > 0) sql.AddText(",");
					sql.AddRange(NodeToSQLText(ob, Rank.Outer, false, false, callDepth));
					n++;
				}
			}

			public bool IsEmpty() {
				return (this.Elements.Count == 0);
			}

			/// <summary>
			/// True when the single element is a null reference, not a literal NULL node.
			/// </summary>
			public bool IsNullList() {
				return (this.Elements.Count == 1 && this.Elements[0] == null);
			}
		}

		/// <summary>
		/// Node for COUNT aggregation functions
		/// </summary>
		public class CountSQLNode : SQLNode {
			public SQLNode Arg;
			public bool Distinct;

			/// <summary>
			/// A null arg means COUNT(*).
			/// </summary>
			public CountSQLNode(bool distinct, SQLNode arg) : base(NodeKind.Count) {
				this.Arg = arg; this.Distinct = distinct;
			}
		}
		/// <summary>
		/// Node for if-else expressions
		/// </summary>
		public class ConditionSQLNode : SQLNode {
			public SQLNode Condition;
			public SQLNode IfTrue;
			public SQLNode IfFalse;

			/// <summary>
			/// Written as CASE WHEN cond THEN t ELSE f END, with the condition rendered as a
			/// predicate.
			/// </summary>
			public ConditionSQLNode(SQLNode cond, SQLNode t, SQLNode f) : base(NodeKind.Condition) {
				Condition = cond; IfTrue = t; IfFalse = f;
			}
		}
		/// <summary>
		/// SQL function calls
		/// </summary>
		public class FunctionSQLNode : SQLNode {
			public SQLFunction Function;
			public List<SQLNode> Arguments;

			public FunctionSQLNode(SQLFunction f, List<SQLNode> args) : base(NodeKind.Function) {
				Function = f; Arguments = args;
			}
		}
		#endregion

		#region Method ToSQLText() ...

		/// <summary>
		/// Convert expression to an SQL text
		/// </summary>
		internal SQLText ToSQLText(bool needSearchCondition = false) {
			// Starts at Rank.Outer with no pending not. Pass needSearchCondition when the caller
			// needs a predicate rather than a value.
			return NodeToSQLText(this.Tree, Rank.Outer, needSearchCondition, false, 0);
		}

		/// <summary>
		/// Used when a calculated field expands its expression, so the outer depth count carries
		/// into the nested walk.
		/// </summary>
		internal SQLText ToSQLText(int callDepth, bool needSearchCondition = false) {
			return NodeToSQLText(this.Tree, Rank.Outer, needSearchCondition, false, callDepth);
		}

		#endregion

		public SQLNode Tree;

		/// <summary>
		/// parentRank decides parentheses, needSearchCondition says whether the caller wants a
		/// predicate or a value, and not is a pending negation that operators absorb by switching
		/// to their Negation image.
		/// </summary>
		static SQLText NodeToSQLText(SQLNode node, Rank parentRank, bool needSearchCondition, bool not, int callDepth) {
			callDepth++;
			if (callDepth > MaximumCallDepth) {
				throw ExpressionUtility.CreateDepthExceededException();
			}

			var result = new SQLText();
			// A comparison with a bool literal is removed: the other side is written as a
			// predicate, and the not flag is flipped when needed. Example: x = false gives false ^
			// true = true, so x is negated; x = true gives true ^ true = false, so x is written
			// plain; x != true gives true ^ false = true, so x is negated.
			if (node.Op <= Operator.NotEqual) {
				var binaryNode = (BinarySQLNode)node;
				if (binaryNode.Left.Kind == NodeKind.Literal && ((LiteralSQLNode)binaryNode.Left).Value is bool) {
					bool newNot = (bool)((LiteralSQLNode)binaryNode.Left).Value ^ (node.Op == Operator.Equal);
					return NodeToSQLText(binaryNode.Right, parentRank, true, not ^ newNot, callDepth);
				} else if (binaryNode.Right.Kind == NodeKind.Literal && ((LiteralSQLNode)binaryNode.Right).Value is bool) {
					bool newNot = (bool)((LiteralSQLNode)binaryNode.Right).Value ^ (node.Op == Operator.Equal);
					return NodeToSQLText(binaryNode.Left, parentRank, true, not ^ newNot, callDepth);
				}
			}

			// If the wanted form differs from what the node produces, the node is converted. A
			// value in a predicate slot becomes "0!=(value)", or "0=(value)" when not is pending,
			// and the not is used up there. A predicate in a value slot becomes CASE WHEN pred
			// THEN 1 ELSE 0 END. The flag is then flipped so children are written in the node's
			// own form.
			var isSc = IsSearchCondition(node, callDepth);
			var cop = _opInfo[node.Op];
			var rank = cop.Rank;
			string epilogue = null;
			if (needSearchCondition != isSc) {
				if (needSearchCondition) {
					result.AddText(not ? "0=(" : "0!=(");
					epilogue = ")";
					not = false;
				} else {
					result.AddText("CASE WHEN ");
					epilogue = "THEN 1 ELSE 0 END";
				}
				needSearchCondition = !needSearchCondition;
			} else if (parentRank < rank) {
				result.AddText("(");
				epilogue = ")";
			}

			switch (node.Kind) {
				case NodeKind.Literal: {
						var v = ((LiteralSQLNode)node).Value;
						// Booleans become the constants 1 and 0, other non-null values become
						// parameters, and null becomes the NULL keyword.
						if (v is bool)	result.AddText((bool)v ? "1" : "0");
						else if (v != null) result.AddParameter(v);
						else result.AddText("NULL");
						break;
					}
				case NodeKind.Field: {
						var f = (FieldSQLNode)node;
						if (f.CalculatedField != null) {
							// The nested expression is written in the current predicate or value
							// form, with the running depth.
							result.AddList(f.CalculatedField.ToSQLText(callDepth, needSearchCondition));
						} else {
							result.AddText(!string.IsNullOrEmpty(f.TableKey)
								? f.TableKey + "." + f.FieldName
								: f.FieldName);
						}
						break;
					}
				case NodeKind.Unary: {
						var un = ((UnarySQLNode)node);
						switch (un.Op) {
							// Writes no NOT keyword. It flips the not flag for the argument, so
							// the negation lands on the operators below: NOT (a < b) becomes a >=
							// b, and NOT (a AND b) becomes (NOT a) OR (NOT b) through the And/Or
							// Negation pair.
							case Operator.Not:
								var s = NodeToSQLText(un.Arg, rank, needSearchCondition, !not, callDepth);
								result.AddList(s);
								break;
							case Operator.IsNotNull:
							case Operator.IsNull:
								// The argument is a plain value. NOT is added when the pending not
								// differs from IsNotNull; for example, IsNull under not gives "IS
								// NOT NULL".
								var s2 = NodeToSQLText(un.Arg, rank, false, false, callDepth);
								result.AddList(s2);
								result.AddText("IS");
								if (not != (un.Op == Operator.IsNotNull))
									result.AddText("NOT");
								result.AddText("NULL");
								break;
							default:
								// Other unary operators, such as minus and complement, write their
								// image before the argument.
								var s3 = NodeToSQLText(un.Arg, rank, false, false, callDepth);
								result.AddText(not
									? _opInfo[cop.Negation].Image
									: cop.Image);
								result.AddList(s3);
								break;
						}
						break;
					}
				case NodeKind.Binary: {
						var cop2 = _opInfo[node.Op];
						var bin = (BinarySQLNode)node;
						// Only AND and OR in a predicate slot pass the predicate need and the
						// pending not to their operands. Every other binary writes its operands as
						// plain values and applies the not by swapping its own image.
						var bin2search = needSearchCondition && (bin.Op == Operator.And || bin.Op == Operator.Or);
						var str1 = NodeToSQLText(bin.Left, rank, bin2search, bin2search && not, callDepth);
						// The right operand of Sub, Div and Mod gets a rank one tighter so that a
						// - (b - c) keeps its parentheses, while the left-leaning a - b - c does
						// not. Example: the right child Sub has rank 3 > 2, so it is wrapped.
						var str2 = NodeToSQLText(bin.Right, (bin.Op == Operator.Sub || bin.Op == Operator.Div || bin.Op == Operator.Mod) ? rank - 1 : rank, bin2search, bin2search && not, callDepth);
						// A calculated field compared with a literal whose text is "true" or
						// "false" is written as the field's expression in parentheses, preceded by
						// NOT for "!= true" or "= false". The operator and the right side are left
						// out.
						if (needSearchCondition && bin.Right.Kind == NodeKind.Literal && bin.Left.Kind == NodeKind.Field && ((FieldSQLNode)bin.Left).CalculatedField != null) {
							var right = ((LiteralSQLNode)bin.Right).Value?.ToString().ToLower();
							if (right == "true" || right == "false") {
								result.AddText("(");
								if ((right == "true" && node.Op == Operator.NotEqual) || (right == "false" && node.Op == Operator.Equal)) result.AddText("NOT");
								result.AddList(str1);
								result.AddText(")");
								break;
							}
						}

						result.AddList(str1);
						result.AddText(not
							? _opInfo[cop2.Negation].Image
							: cop2.Image);
						result.AddList(str2);
						break;
					}
				case NodeKind.In: {
						var inNode = (InSQLNode)node;
						// A list holding one null becomes IS [NOT] NULL. A non-empty list becomes
						// [NOT] IN (...). An empty list becomes a constant predicate: IN over
						// nothing is false (NOT EXISTS (SELECT NULL)), and its negation is true.
						// XOR merges the pending not with the node's own Not.
						if (inNode.IsNullList()) {
							var sText = NodeToSQLText(inNode.Arg, rank, false, false, callDepth);
							result.AddList(sText);
							result.AddText(not ^ inNode.Not ? "IS NOT NULL" : "IS NULL");
						} else if (!inNode.IsEmpty()) {
							var sText = NodeToSQLText(inNode.Arg, rank, false, false, callDepth);
							result.AddList(sText);
							result.AddText(not ^ inNode.Not
								? "NOT IN ("
								: "IN (");
							inNode.GetValues(result, callDepth);
							result.AddText(")");
						} else {
							result.AddText(not ^ inNode.Not
								? "EXISTS (SELECT NULL)"
								: "NOT EXISTS (SELECT NULL)");
						}
						break;
					}
				case NodeKind.Array: {
						var array = (ArraySQLNode) node;
						
						// Used as a value, an array is written as a parenthesised comma-separated
						// list.
						result.AddText("(");
						array.GetValues(result, callDepth);
						result.AddText(")");
						break;
					}
				case NodeKind.Between: {
						var btw = (BetweenSQLNode)node;
						// A Between node has Op None, so its rank is Rank.None. Any operand
						// carrying an operator is therefore parenthesised; for example, BETWEEN
						// a+1 gives "(a + 1)".
						var arg = NodeToSQLText(btw.Argument, rank, false, false, callDepth);
						var strS = NodeToSQLText(btw.Start, rank, false, false, callDepth);
						var strE = NodeToSQLText(btw.End, rank, false, false, callDepth);
						result.AddList(arg);
						result.AddText(not ? "NOT BETWEEN" : "BETWEEN");
						result.AddList(strS);
						result.AddText("AND");
						result.AddList(strE);
						break;
					}
				case NodeKind.Count: {
						var cnt = (CountSQLNode)node;
						result.AddText("COUNT(");
						if (cnt.Distinct) result.AddText("DISTINCT");
						// DISTINCT is written inside the parentheses before the argument or *.
						if (cnt.Arg == null) {
							result.AddText("*");
						} else {
							var count = NodeToSQLText(cnt.Arg, rank, false, false, callDepth);
							result.AddList(count);
						}
						result.AddText(")");
						break;
					}
				case NodeKind.Condition: {
						var condNode = (ConditionSQLNode)node;
						result.AddText("CASE WHEN");
						// The condition is always written as a predicate; the branches are written
						// as plain values.
						result.AddList(NodeToSQLText(condNode.Condition, rank, true, not, callDepth));
						result.AddText("THEN");
						result.AddList(NodeToSQLText(condNode.IfTrue, rank, false, false, callDepth));
						result.AddText("ELSE");
						result.AddList(NodeToSQLText(condNode.IfFalse, rank, false, false, callDepth));
						result.AddText("END");
						break;
					}
				case NodeKind.Function: {
						var fn = (FunctionSQLNode)node;
						// A pending not is written as a NOT keyword before the call, because a
						// function has no negated image. Arguments are written as values first,
						// and then the function's WriteCall arranges them.
						if (not) result.AddText("NOT");
						var args = fn.Arguments.Select(arg => NodeToSQLText(arg,
							rank, false, false, callDepth)).ToArray();
						fn.Function.WriteCall(result, args);
						break;
					}
				// Reached only for a kind that has no case above.
				default: throw new Exception(S._S("SQLNode: unknown kind: {0}", node));
			}

			if (epilogue != null) {
				result.AddText(epilogue);
			}

			return result;
		}

		/// <summary>
		/// Tells whether a node yields a predicate rather than a value. Unary and binary nodes use
		/// the operator table, In and Between are always predicates, functions use their flag, and
		/// fields follow their calculated expression. The depth is raised on a local copy, so it
		/// does not affect the caller's count.
		/// </summary>
		private static bool IsSearchCondition(SQLNode node, int callDepth) {
			if (++callDepth > MaximumCallDepth) {
				throw ExpressionUtility.CreateDepthExceededException();
			}

			switch (node.Kind) {
				case NodeKind.Unary:
				case NodeKind.Binary:
					return _opInfo[node.Op].IsSearchCondition;
				case NodeKind.In:
				case NodeKind.Between:
					return true;
				case NodeKind.Literal:
				case NodeKind.Count:
				case NodeKind.Condition:
					return false;
				case NodeKind.Function: {
					var f = (FunctionSQLNode) node;
					return f.Function.IsSearchExpression;
				}
				case NodeKind.Field:
					{
						var n = (FieldSQLNode)node;
						return n.CalculatedField != null && IsSearchCondition(n.CalculatedField.Tree, callDepth);
					}
				default:
					return false;
			}
		}

		/// <summary>
		/// The negation pairs make the not push-down work: each comparison maps to its complement
		/// (&lt; to &gt;=, = to !=), And and Or swap, Like and NotLike swap, and IsNull and
		/// IsNotNull swap. Concat shares the "+" image with Add.
		/// </summary>
		static SQLExpression() {
			var ops = new ReadOnlyDictionary<Operator, OpInfo>();
			ops.Add(Operator.Equal, new OpInfo {
				Rank = Rank.Comp, Negation = Operator.NotEqual, Image = "=", IsSearchCondition = true
			});
			ops.Add(Operator.NotEqual, new OpInfo {
				Rank = Rank.Comp, Negation = Operator.Equal, Image = "!=", IsSearchCondition = true,
			});
			ops.Add(Operator.Less, new OpInfo {
				Rank = Rank.Comp, Negation = Operator.GreaterOrEqual, Image = "<", IsSearchCondition = true,
			});
			ops.Add(Operator.LessOrEqual, new OpInfo {
				Rank = Rank.Comp, Negation = Operator.Greater, Image = "<=", IsSearchCondition = true,
			});
			ops.Add(Operator.Greater, new OpInfo {
				Rank = Rank.Comp, Negation = Operator.LessOrEqual, Image = ">", IsSearchCondition = true,
			});
			ops.Add(Operator.GreaterOrEqual, new OpInfo {
				Rank = Rank.Comp, Negation = Operator.Less, Image = ">=", IsSearchCondition = true,
			});
			ops.Add(Operator.Mul, new OpInfo { Rank = Rank.Mult, Negation = Operator.None, Image = "*", IsSearchCondition = false });
			ops.Add(Operator.Div, new OpInfo { Rank = Rank.Mult, Negation = Operator.None, Image = "/", IsSearchCondition = false });
			ops.Add(Operator.Add, new OpInfo { Rank = Rank.Add, Negation = Operator.None, Image = "+", IsSearchCondition = false });
			ops.Add(Operator.Sub, new OpInfo { Rank = Rank.Add, Negation = Operator.None, Image = "-", IsSearchCondition = false });
			ops.Add(Operator.Like, new OpInfo { Rank = Rank.Bool, Negation = Operator.NotLike, Image = "LIKE", IsSearchCondition = true });
			ops.Add(Operator.NotLike, new OpInfo { Rank = Rank.Bool, Negation = Operator.Like, Image = "NOT LIKE", IsSearchCondition = true});
			ops.Add(Operator.Concat, new OpInfo { Rank = Rank.Add, Negation = Operator.None, Image = "+", IsSearchCondition = false });
			ops.Add(Operator.And, new OpInfo { Rank = Rank.And, Negation = Operator.Or, Image = "AND", IsSearchCondition = true });
			ops.Add(Operator.Or, new OpInfo { Rank = Rank.Or, Negation = Operator.And, Image = "OR", IsSearchCondition = true });
			ops.Add(Operator.Not, new OpInfo { Rank = Rank.Not, Negation = Operator.None, Image = "NOT", IsSearchCondition = true });
			ops.Add(Operator.UnaryMinus, new OpInfo { Rank = Rank.Add, Negation = Operator.None, Image = "-", IsSearchCondition = false });
			ops.Add(Operator.IsNull, new OpInfo { Rank = Rank.Bool, Negation = Operator.IsNotNull, Image = "IS NULL", IsSearchCondition = true });
			ops.Add(Operator.IsNotNull, new OpInfo { Rank = Rank.Bool, Negation = Operator.IsNull, Image = "IS NOT NULL", IsSearchCondition = true });
			ops.Add(Operator.None, new OpInfo { Rank = Rank.None, Negation = Operator.None, Image = null, IsSearchCondition = false });
			ops.Add(Operator.Mod, new OpInfo { Rank = Rank.Mult, Negation = Operator.None, Image = "%", IsSearchCondition = false });
			ops.Add(Operator.Constrains, new OpInfo { Rank = Rank.None, Negation = Operator.None, Image = null, IsSearchCondition = false });
			ops.Add(Operator.BitwiseOr, new OpInfo { Rank = Rank.Add, Negation = Operator.None, Image = "|", IsSearchCondition = false });
			ops.Add(Operator.BitwiseAnd, new OpInfo { Rank = Rank.Add, Negation = Operator.None, Image = "&", IsSearchCondition = false });
			ops.Add(Operator.BitwiseXor, new OpInfo { Rank = Rank.Add, Negation = Operator.None, Image = "^", IsSearchCondition = false });
			ops.Add(Operator.Complement, new OpInfo { Rank = Rank.Complement, Negation = Operator.None, Image = "~", IsSearchCondition = false });
			_opInfo = ops;
		}
	}

	/// <summary>
	/// Describes how one function is written in SQL. WriteCall receives the output text and the
	/// arguments already rendered; of the flags, only IsSearchExpression is read in this class, by
	/// IsSearchCondition.
	/// </summary>
	public class SQLFunction {
		private Action<SQLText, SQLText[]> _writeCall;
		private int _argumentCount;
		private int _thisArgumentPos;
		private bool _isGroupFunction;
		private bool _isSearchExpression;
		private bool _noCalculatedFields;

		public Action<SQLText, SQLText[]> WriteCall {
			get { return _writeCall; }
		}

		public int ArgumentCount {
			get { return _argumentCount; }
		}

		public int ThisArgumentPos {
			get { return _thisArgumentPos; }
		}

		public bool IsGroupFunction {
			get { return _isGroupFunction; }
		}

		public bool IsSearchExpression {
			get { return _isSearchExpression; }
		}

		public bool NoCalculatedFields => _noCalculatedFields;

		/// <summary>
		/// Stores the call writer and the flags unchanged; no argument is checked.
		/// </summary>
		public SQLFunction(Action<SQLText, SQLText[]> writeCall, int argumentCount, int thisArgumentPos,
			bool isGroupFunction = false, bool isSearchExpression = false, bool noCalculatedFields = false) {
			_writeCall = writeCall;
			_argumentCount = argumentCount;
			_thisArgumentPos = thisArgumentPos;
			_isGroupFunction = isGroupFunction;
			_isSearchExpression = isSearchExpression;
			_noCalculatedFields = noCalculatedFields;
		}

		/// <summary>
		/// Looks the name up through ExpressionFunctionImpl and returns null when no implementation
		/// is found.
		/// </summary>
		public static SQLFunction GetSQLFunction(string functionName) {
			var function = ExpressionFunctionImpl.FindFunctionImpl(functionName, true);
			return function?.SqlFunction;
		}

		/// <summary>
		/// Same lookup as GetSQLFunction, but it reports failure through the return value and sets
		/// function to null.
		/// </summary>
		public static bool TryGet(string functionName, out SQLFunction function) {
			var function2 = ExpressionFunctionImpl.FindFunctionImpl(functionName, true);
			if (function2 == null) {
				function = null;
				return false;
			}
			function = function2.SqlFunction;
			return true;
		}

		/// <summary>
		/// Writes "name(" followed by the rendered arguments separated by commas and then ")".
		/// Example: CallToName("LEN") with one argument x gives LEN( x ).
		/// </summary>
		public static Action<SQLText, SQLText[]> CallToName(string sqlName) {
			return (result, args) => {
				result.AddText(sqlName + "(");
				for (int i = 0, count = args.Length; i < count; i++) {
					if (i > 0) {
						result.AddText(",");
					}
					result.AddList(args[i]);
				}
				result.AddText(")");
			};
		}

		public static Action<SQLText, SQLText[]> CallWithPattern(string pattern) {
			return (result, args) => {
				int textStart = 0;
				int nextPos = 0;
				int len = pattern.Length;

				while (nextPos < len) {
					// find next '@'
					while (nextPos < len && pattern[nextPos] != '@') {
						nextPos++;
					}
					// Flushes the literal text that lies between the last marker and this '@'.
					if (nextPos > textStart) {
						result.AddText(pattern.Substring(textStart, nextPos - textStart));
					}
					if (nextPos >= len) {
						break;
					}
					// read digits after '@'
					nextPos++;
					// textStart now points past the '@', so the '@' itself is never copied, even
					// when no digits follow it.
					textStart = nextPos;
					while (nextPos < len && Char.IsDigit(pattern[nextPos])) {
						nextPos++;
					}
					// replace with an argument
					if (nextPos > textStart) {
						// N must be a valid index into args.
						int argNumber = Int32.Parse(pattern.Substring(textStart, nextPos - textStart));
						result.AddList(args[argNumber]);
					}
					// The next literal run starts right after the digits.
					textStart = nextPos;
				}
			};
		}
	}
}
