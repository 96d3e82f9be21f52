/*
 * Validates and simplifies if, case and unary expression nodes. Each checker gets a node, the
 * field references, a required type, a shared status that collects errors, warnings and
 * simplification messages, and a `not` flag passed by reference. It checks child nodes through
 * CheckExpression2 and writes any returned ReplacementNode back into the parent node. It then
 * returns a TypedValue that gives the result type, a constant value, or a node the caller should
 * put in place of this one. Structural rewrites of if and not nodes happen only when
 * status.doTransformations is set, and AssociativeRollLeft keeps the and/or chains those rewrites
 * build leaning left.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SaaS.Shared.Collections.Extensions;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using R = MetaDataDefinition.Revisions.R1.ReadOnly;


namespace DataLayer.Expressions
	{
	/// <summary> Expression validator. </summary>
	public partial class ExpressionValidator
		{
		#region Condition & Case


		/// <summary>
		/// The steps run in a fixed order: check both branches, drop an if whose branches are
		/// equal, fold a constant condition, merge nested ifs, turn Boolean constant branches into
		/// and/or, and finally validate the condition and strip a leading not. When no replacement
		/// is made, the node is edited in place and only the then type is returned.
		/// </summary>
		TypedValue CheckCondition
				(
				R.IExpressionNode				node,
				IReadOnlyList<string>			fieldRefs,
				TypeDescriptor					requiredType,
				ExpressionStatus.Status			status,
				ref bool						not
				)
			{
			TypedValue						v;
			var								cn				= (ConditionNode)node;
			// The replacement is written back at once so that the ExpressionEquals comparisons
			// below see the simplified branch.
			TypedValue						whenTrue		= CheckExpression2(cn.WhenTrue, fieldRefs, requiredType, status, not);

			if (whenTrue.ReplacementNode != null)
				{
				cn.WhenTrue		= whenTrue.ReplacementNode;
				}

			TypedValue						whenFalse		= CheckExpression2(cn.WhenFalse, fieldRefs, requiredType, status, not);

			if (whenFalse.ReplacementNode != null)
				{
				cn.WhenFalse	= whenFalse.ReplacementNode;
				}

			// From here on `not` starts as false; only the Boolean constant-branch path passes an
			// inversion on again, through this same reference.
			not = false;

			// A type mismatch between the branches is only a warning, and checking goes on.
			if (!whenTrue.Type.AreCompatible(whenFalse.Type))
				{
				status.AddWarning(node, S._S("The <b>then</b> and <b>else</b> clauses of an <b>if</b> expression do not have the same type."));
				}

			// Branches count as equal if both are constant null, if they hold equal non-null
			// constants, or if their nodes are structurally equal; for example, if x then 5 else 5
			// becomes 5.
			if	(
					whenTrue.IsCTE && whenFalse.IsCTE && whenTrue.Value == null && whenFalse.Value == null
				||	(whenTrue.Value != null && whenTrue.Value.Equals(whenFalse.Value))
				||	cn.WhenTrue.ExpressionEquals(cn.WhenFalse)
				)
				{
				if (status.doTransformations)
					{
					status.transformationsApplied	= true;

					// The then branch becomes the replacement, and the caller puts it in place of
					// the whole if.
					whenTrue.ReplacementNode = cn.WhenTrue;

					v = whenTrue;

					status.AddSimplificationMessage(S._S("The <b>then</b> and <b>else</b> clauses of an <b>if</b> expression return the same value.  The <b>if</b> expression has been eliminated."));
										
					return v;
					}
				else
					{
					status.AddWarning(node, S._S("The <b>then</b> and <b>else</b> clauses of an <b>if</b> expression return the same value.  The <b>if</b> expression can be eliminated."));
					}
				}

			// The condition is examined only after the equal-branch check, so an if dropped above
			// never has its condition validated here.
			TypedValue						condition = GetExpressionType(cn.Condition, fieldRefs, status);

			// A condition that is neither Boolean nor Any only warns; a constant condition is
			// folded only when transforming, so if true then a else b becomes a.
			if (condition.Type != TypeDescriptor.Boolean && condition.Type != TypeDescriptor.Any)
				status.AddWarning(node, S._S("The type of an <b>if</b> condition must be Boolean, not {0}.", condition.TypeName()));
			else if (condition.IsCTE && status.doTransformations)
				{
				status.AddSimplificationMessage(node, S._S("The condition of an <b>if</b> expression is constant.  The <b>if</b> expression has been eliminated."));

				status.transformationsApplied	= true;

				// The type here is Boolean or Any, and the constant's value picks which branch
				// replaces the if.
				if ((bool)condition.Value)
					{
					whenTrue.ReplacementNode		= cn.WhenTrue;
					v = whenTrue;
					}
				else
					{
					whenFalse.ReplacementNode		= cn.WhenFalse;
					v = whenFalse;
					}
					
				return v;
				}
			//endif

			BinaryOp						op		= BinaryOp.Or;
			// op is the operator the if becomes in the Boolean rewrite below, and conditionIsTrue
			// marks that the condition must be negated first.
			bool							conditionIsTrue = false;

			if (status.doTransformations)
				{
				// if c1 then a else (if c2 then a else b) becomes if (c1 || c2) then a else b.
				if (cn.WhenFalse is ConditionNode whenFalse_Condition && cn.WhenTrue.ExpressionEquals(whenFalse_Condition.WhenTrue))
					{
					status.transformationsApplied	= true;

					cn.WhenFalse	= whenFalse_Condition.WhenFalse;

					cn.Condition	=	new BinaryNode
											{
											Kind	= NodeKind.BinaryExpression,
											Op		= BinaryOp.Or,
											Left	= cn.Condition,
											Right	= whenFalse_Condition.Condition
											};

					status.AddSimplificationMessage(node, S._S("Nested <b>if</b> expressions with the same <b>then</b> value and yielding a Boolean value have been replaced by an <b>or</b>(||) operator."));
					}

				// if c1 then (if c2 then a else b) else b becomes if (c1 && c2) then a else b;
				// this runs after the or-merge, so it sees that merge's result.
				if (cn.WhenTrue is ConditionNode whenTrue_Condition && cn.WhenFalse.ExpressionEquals(whenTrue_Condition.WhenFalse))
					{
					status.transformationsApplied	= true;

					cn.WhenTrue		= whenTrue_Condition.WhenTrue;

					cn.Condition	=	new BinaryNode
											{
											Kind	= NodeKind.BinaryExpression,
											Op		= BinaryOp.And,
											Left	= cn.Condition,
											Right	= whenTrue_Condition.Condition
											};

					status.AddSimplificationMessage(node, S._S("Nested <b>if</b> expressions with the same <b>else</b> value and yielding a Boolean value have been replaced by an <b>and</b>(&&) operator."));
					}
				}

			// Mapping used below: then true gives c || e, then false gives !c && e, else true
			// gives !c || e, else false gives c && e, where e is the other branch.
			if	(
					status.doTransformations
				&&	whenTrue.Type == TypeDescriptor.Boolean
				&&	whenFalse.Type == TypeDescriptor.Boolean
				&&	(whenTrue.IsCTE || whenFalse.IsCTE)
				)
				{
				TypedValue					condValue;

				if (whenTrue.IsCTE)
					{
					if (!(bool)whenTrue.Value)
						{
						conditionIsTrue			= true;

						status.transformationsApplied = true;

						op						= BinaryOp.And;
						}

					if (whenFalse.IsCTE)
						{
						// Both branches are constant and, since equal branches were removed above,
						// they differ; with not already false this sets not to conditionIsTrue, so
						// if c then false else true asks for c inverted.
						not = not ^ conditionIsTrue;

						v						= CheckExpression2
													(
													cn.Condition,
													fieldRefs,
													requiredType,
													status,
													ref not
													);

						// If the condition check produced no replacement, the condition node
						// itself stands in for the if.
						if(v.ReplacementNode == null)
							{
							status.transformationsApplied	= true;

							v.ReplacementNode = cn.Condition;
							}

						status.AddSimplificationMessage
							(
							v.ReplacementNode ?? node,
							S._S("A Boolean <b>if</b> expression containing {0} has been eliminated.",
							conditionIsTrue ? "<b>then</b> <b>false</b> else <b>true</b>" : "<b>then</b> <b>true</b> else <b>false</b>")
							);
						return v;
						}

					// conditionIsTrue is handed to the condition check by reference; if it is
					// still true afterwards, the negation was not absorbed and a Not node is
					// wrapped around the condition.
					ExpressionNode			expression	=	CheckExpression2(cn.Condition, fieldRefs, requiredType, status, ref conditionIsTrue).ReplacementNode
															??	cn.Condition;

					if (conditionIsTrue)
						{
						expression		=	new UnaryNode
												{
												Kind	= NodeKind.UnaryExpression,
												Op		= UnaryOp.Not,
												Arg		= expression
												};

						conditionIsTrue	= false;
						}

					var						p	=	new BinaryNode
															{
															Kind	= NodeKind.BinaryExpression,
															Op		= op,
															Left	= expression,
															Right	= whenFalse.ReplacementNode
																	?? cn.WhenFalse
															};

					// For example, c || (d || e) becomes (c || d) || e.
					var						bnet = AssociativeRollLeft(p);

					// Value stays null because the combined expression is not constant.
					condValue				=	new TypedValue
													{
													Type = TypeDescriptor.Boolean,
													Value = null,
													ReplacementNode = bnet
													};

					status.AddSimplificationMessage
						(
						bnet,
						S._S("An Boolean <b>if</b> expression containing {0} has been replaced by an {1} operator.",
							conditionIsTrue || !(bool)whenTrue.Value
							? "<b>then</b> <b>false</b> else <code>expr</code>"
							: "<b>then</b> <b>true</b> else <code>expr</code>",
							op == BinaryOp.Or ? "<b>or</b> (||) " : "<b>and</b> (&&) "
							)
						);

					// The rolled node and condValue go on for membership-operator conversion, and
					// the condValue it may update is what gets returned.
					ApplyConversionToMembershipOperators(bnet, fieldRefs, requiredType, status, ref not, ref condValue);

					return condValue;
					}
				else if (whenFalse.IsCTE)
					{
					if ((bool)whenFalse.Value)
						{
						conditionIsTrue	= true;
						}
					else
						{
						op = BinaryOp.And;
						}

					ExpressionNode			expression	=	CheckExpression2(cn.Condition, fieldRefs, requiredType, status, ref conditionIsTrue).ReplacementNode
															??	cn.Condition;

					if (conditionIsTrue)
						{
						expression		=	new UnaryNode
												{
												Kind	= NodeKind.UnaryExpression,
												Op		= UnaryOp.Not,
												Arg		= expression
												};

						conditionIsTrue	= false;
						}

					var						p	=	new BinaryNode
															{
															Kind	= NodeKind.BinaryExpression,
															Op		= op,
															Left	= expression,
															Right	= whenTrue.ReplacementNode
																	?? cn.WhenTrue
															};

					var						bnet = AssociativeRollLeft(p);

					condValue				=	new TypedValue
													{
													Type = TypeDescriptor.Boolean,
													Value = null,
													ReplacementNode = bnet
													};

					status.AddSimplificationMessage
						(
						bnet,
						S._S("An Boolean <b>if</b> expression containing {0} has been replaced by an {1} operator.",
							conditionIsTrue || (bool)whenFalse.Value
							? "<b>then</b> <i>expr</i> else <b>true</b>"
							: "<b>then</b> <i>expr</i> else <b>false</b>",
							op == BinaryOp.Or ? "<b>or</b> (||) " : "<b>and</b> (&&) "
							)
						);

					ApplyConversionToMembershipOperators(bnet, fieldRefs, requiredType, status, ref not, ref condValue);

					return condValue;
					}
				}
			//endif

			TypedValue						conditionValue	= CheckExpression2(cn.Condition, fieldRefs, TypeDescriptor.Boolean, status, false);

			if (conditionValue.ReplacementNode != null)
				{
				cn.Condition = conditionValue.ReplacementNode;
				}

			// if !c then a else b becomes if c then b else a; the cast relies on a node of kind
			// UnaryExpression being a UnaryNode.
			if (status.doTransformations && cn.Condition.Kind == NodeKind.UnaryExpression)
				{
				UnaryNode					un;

				if ((un = cn.Condition as UnaryNode).Op == UnaryOp.Not)
					{
					cn.Condition		= un.Arg;
					ExpressionNode			e	= cn.WhenTrue;
					cn.WhenTrue = cn.WhenFalse;
					cn.WhenFalse		= e;
					status.transformationsApplied		= true;

					status.AddSimplificationMessage
												(
												node,
												S._S("A <b>not</b> operator (!) on the condition of an <b>if</b> expression has been eliminated by exchanging the <b>then</b> and <b>else</b> expressions.")
												);
					}
				}

			// Only the then type is reported, with no constant and no replacement, because all
			// changes were made directly on cn.
			v = new TypedValue {Type = whenTrue.Type};

			return v;
			}



		/// <summary>
		/// Only one level is rotated: for a || (b || c), bn.Right becomes b and the old right node
		/// becomes the new root, so callers must use the return value; with different operators bn
		/// is returned unchanged.
		/// </summary>
		BinaryNode AssociativeRollLeft(BinaryNode bn)
			{
			//Rotates a right operand that uses the same binary operator to the left,
			//	so that:				a op (b op c)
			//	becomes:				(a op b) op c

			if (bn.Right is BinaryNode right && bn.Op == right.Op)
				{
				bn.Right = right.Left;
				right.Left = bn;

				return right;
				}

			return bn;
			}


		/// <summary>
		/// In the case-value form each when clause lists values or patterns to match; without a
		/// case value each when clause holds a single Boolean condition. The result is the first
		/// then type, else the else type, and Any when there is no else.
		/// </summary>
		TypedValue CheckCase
				(
				R.IExpressionNode				node,
				IReadOnlyList<string>			fieldRefs,
				TypeDescriptor					requiredType,
				ExpressionStatus.Status			status,
				ref bool						not
				)
			{
			TypedValue v	= null;
			var cn			= (CaseNode)node;
			Dictionary<object, bool>		claimCtvs			= null;
			TypedValue						caseValueType		= null;

			if (cn.CaseValue != null)
				{
				caseValueType = CheckExpression2(cn.CaseValue, fieldRefs, TypeDescriptor.Any, status, false);

				if (caseValueType.ReplacementNode != null)
					{
					cn.CaseValue = caseValueType.ReplacementNode;
					}

				// Coverage is tracked only when there is no else: keys come from the fourth
				// element of each data row of the validation list, and each starts out as not
				// covered.
				if (caseValueType.Type.ValidationListClientDataContainer != null && cn.ElseAction == null)
					{
					claimCtvs = caseValueType.Type.ValidationListClientDataContainer.Data.ToDictionary(r => r[3], r => false);
					}
				}
			else
				{
				// Without a case value, the when items are checked as Boolean conditions.
				caseValueType = TypeDescriptor.Boolean;
				}

			if (cn.WhenItems.Count == 0)
				{
				status.AddError(node, S._S("This <b>case</b> expression must have at least one <b>when</b> clause."));
				}
			else if (cn.CaseValue == null)
				{
				foreach (var cwn in cn.WhenItems)
					{
					// More than one expression in a Boolean when clause is an error, and none of
					// them are checked.
					if (cwn.PatternsOrValues.Count > 1)
						{
						status.AddError(cwn, S._S("The <b>when</b> part of this Boolean <b>case</b> expression must have a single Boolean expression."));
						}
					else
						{
						var conditionalTv = CheckExpression2(cwn.PatternsOrValues[0], fieldRefs, TypeDescriptor.Boolean, status, false);

						if (conditionalTv.ReplacementNode != null)
							{
							cwn.PatternsOrValues[0] = conditionalTv.ReplacementNode;
							}
						}

					var thenTv = CheckExpression2(cwn.WhenAction, fieldRefs, requiredType, status, false);

					if (thenTv.ReplacementNode != null)
						{
						cwn.WhenAction = thenTv.ReplacementNode;
						}
					}
				}
			else
				{
				// Constant values seen across all when clauses are gathered here to detect
				// duplicates.
				var status_cteValues = new HashSet<object>();
				var whenItems = cn.WhenItems;
				for(int i = 0; i < whenItems.Count; ++i)
					{
					var cwn = whenItems[i];
					var patterns = cwn.PatternsOrValues;

					for(int j = 0; j < patterns.Count; ++j)
						{
						var p = cwn.PatternsOrValues[j];
						TypedValue tv = CheckExpression2(p, fieldRefs, caseValueType.Type, status, false);
						if (tv.ReplacementNode != null)
							{
							patterns[j] = tv.ReplacementNode;
							}

						// A regular expression pattern cannot be matched against listed values, so
						// it ends coverage tracking; it is valid only with a Text case value.
						if (tv.Type == TypeDescriptor.RegularExpression)
							{
							claimCtvs					= null;
							if (caseValueType.Type != TypeDescriptor.Text)
								{
								status.AddError(p, S._S("Regular expressions are supported only when the <b>case</b> value is Text."));
								}
							}
						else if (tv.IsCTE)
							{
							// Only the first occurrence of a constant is recorded; a second when 1
							// is warned about as a duplicate.
							if (status_cteValues.Contains(tv.Value))
								{
								status.AddWarning(p, S._S("This value duplicates another value in this <b>when</b> expression.  Only one of the <b>then</b> expressions will be evaluated."));
								}
							else
								{
								status_cteValues.Add(tv.Value);

								// Assigning through the indexer also adds constants that are not
								// in the list, marked true, so they never show up as missing; null
								// constants are skipped.
								if (claimCtvs != null && tv.Value != null)
									{
									claimCtvs[tv.Value] = true;
									}
								}
							}
						else
							{
							// A non-constant pattern makes coverage unknowable, so tracking stops.
							claimCtvs = null;
							}
						}

					var thenTv = CheckExpression2(cwn.WhenAction, fieldRefs, requiredType, status, false);
					if (thenTv.ReplacementNode != null)
						{
						whenItems[i].WhenAction = thenTv.ReplacementNode;
						}

					// The result type comes from the first when clause.
					if (v == null)
						{
						v = thenTv.Type;
						}
					}
				}

			if (cn.ElseAction != null)
				{
				TypedValue fv = CheckExpression2(cn.ElseAction, fieldRefs, requiredType, status, false);
				if (fv.ReplacementNode != null)
					{
					cn.ElseAction = fv.ReplacementNode;
					}

				if (v == null)
					{
					v = fv.Type;
					}
				}
			else
				{
				if (claimCtvs != null)
					{
					// For example, list values A, B and C with when clauses for A and C lead to a
					// warning about B alone, worded as a choice for this value.
					var orphanedClaimCtvs = claimCtvs.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();
					int orphanedClaimCtvCountonce = orphanedClaimCtvs.Count();

					if (orphanedClaimCtvCountonce > 0)
						{
						status.AddWarning(cn.CaseValue, S._S
							(
							"This <b>case</b> expression does not have an <b>else</b> clause and it does not include {0} {1}.  If the <b>case</b> expression has {2}, this expression will fail.",
							(orphanedClaimCtvCountonce == 1) ? "a choice for" : "choices for",
							orphanedClaimCtvs.OrderBy(t => t).JoinAsTextualList(x => $"<code>{x}</code>", ",", "and"),
							(orphanedClaimCtvCountonce == 1) ? "this value" : "any of these values"
							));
						}
					}
				else
					{
					status.AddWarning(node, S._S("This <b>case</b> expression does not have an <b>else</b> clause.   If none of the <b>when</b> conditions apply at runtime, this expression will fail."));
					}

				// With no else clause the result is Any, which replaces any type taken from the
				// when clauses.
				v = TypeDescriptor.Any;
				}

			return v;
			}


		#endregion

		/// <summary>
		/// Neg and Plus require a Number operand and report its type, Not pushes an inversion into
		/// its operand, and any other operator is reported and yields Any.
		/// </summary>
		TypedValue CheckUnary
				(
				R.IExpressionNode				node,
				IReadOnlyList<string>			fieldRefs,
				TypeDescriptor					requiredType,
				ExpressionStatus.Status			status,
				ref bool						not
				)
			{
			TypedValue v;
			var un = (UnaryNode)node;
			switch (un.Op)
				{
				case UnaryOp.Neg:
				case UnaryOp.Plus:
					TypedValue tv = CheckExpression2(un.Arg, fieldRefs, TypeDescriptor.Number, status, false);
					if (tv.ReplacementNode != null)
						{
						un.Arg = tv.ReplacementNode;
						}

					v = new TypedValue { Type = tv.Type };

					break;

				case UnaryOp.Not:
					// Requests that the operand be inverted; under an outer pending not, the
					// request cancels, so no inversion is asked for.
					bool isNot = !not;
					tv = CheckExpression2(un.Arg, fieldRefs, TypeDescriptor.Boolean, status, ref isNot);
					if (tv.ReplacementNode != null)
						{
						un.Arg = tv.ReplacementNode;
						// The replacement already sits in un.Arg, so it is cleared from tv, which
						// becomes the result.
						tv.ReplacementNode = null;
						}

					v = tv;

					if (status.doTransformations)
						{
						// If the operand check cleared isNot, the operand absorbed the inversion;
						// in that case, or when an outer not was pending, the operand replaces the
						// Not node.
						if (not || !isNot)
							{
							v.ReplacementNode = un.Arg;
							status.transformationsApplied = true;
							status.AddSimplificationMessage(un.Arg, S._S("A <b>not</b>(!) operator has been eliminated by inverting its operand."));
							}
						}

					// Cleared so that the caller sees no pending inversion from this node.
					not = false;

					break;

				default:
					ExpressionExtensions.OpInfo oi;
					// An operator with no OpInfo is always an error; a known operator is reported
					// as unsupported only under detailed validation, and the result is Any in both
					// cases.
					if (!ExpressionExtensions.OpInfo.TryGetOpInfo(un.Op, out oi))
						{
						status.AddError(node, S._S("Unknown unary operator <code>{0}</code>.", un.Op));
						}
					else if (status.doDetailedValidation)
						{
						status.AddError(node, S._S("Unsupported unary operator <code>{0}</code>.", oi.Image));
						}
					v = TypeDescriptor.Any;

					break;
				}

			return v;
			}
		}
	}
