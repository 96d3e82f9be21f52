/*
 * Infers the static type of a parsed expression tree and returns it as a TypedValue, which may
 * also carry table metadata, validation-list data or a compile-time constant value.
 * GetExpressionType recurses over node kinds and passes one shared Status object through every
 * call. That object holds the nesting-depth counter plus the registry, context and connection used
 * to resolve tables, validation lists and relationships. Shapes that cannot be resolved mostly
 * type as Any rather than raising errors. ConvertToCommonType picks a common Text, Currency or
 * Number type for the two operands of a binary node, asks DoImplicitConversions to convert the
 * other operand, and splices in any replacement node it builds. CheckSameCurrencyCode warns when
 * two constant currency operands carry different codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using SaaS.Shared.Collections.Extensions;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using static DataLayer.Expressions.ExpressionFunctionImpl;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Service;
using Relationship = MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData;

using SaaS.Data.MultiLanguage;

namespace DataLayer.Expressions
{
	public partial class ExpressionValidator
	{
		/// <summary>
		/// Computes the type of node by switching on its Kind; fieldRefs and status are handed
		/// unchanged to every recursive call, so all sub-expressions share one depth counter and
		/// one lookup context. TypeDescriptor values are assigned directly to TypedValue variables
		/// throughout, relying on an implicit conversion between the two.
		/// </summary>
		private TypedValue GetExpressionType(IExpressionNode node, IReadOnlyList<string> fieldRefs, ExpressionStatus.Status status)
		{
			// Depth rises once per call and the decrement before the final return lowers it again,
			// so deeply nested trees stop with ExpressionComplexityException once MaximumCallDepth
			// is passed.
			++status.depth;
			if (status.depth > MaximumCallDepth)
				throw new ExpressionComplexityException();
		
			// A null node types as TypeDescriptor.Default.
			if (node is null)
				return TypeDescriptor.Default;

			TypedValue result;

			switch (node.Kind)
			{
				case NodeKind.ConstantValue:
					LiteralNode cv = (LiteralNode)node;

					if (cv.Value is null)
						result = TypeDescriptor.Null;
					else
					{
						// The literal's runtime CLR type picks the expression type: string and any
						// enum give Text, bool gives Boolean, the listed integer and floating
						// types give Number, Currency gives Currency, and anything else, such as a
						// decimal or DateTime literal, gives Any.
						Type type = cv.Value.GetType();

						if (type == typeof(string) || type.IsEnum)
							result = TypeDescriptor.Text;
						else if (type == typeof(bool))
							result = TypeDescriptor.Boolean;
						else if (type == typeof(int) || type == typeof(Byte) || type == typeof(Int16) || type == typeof(Int64) || type == typeof(Single) || type == typeof(Double))
							result = TypeDescriptor.Number;
						else if (type == typeof(Currency))
							result = TypeDescriptor.Currency;
						else if (type == typeof(bool))
							result = TypeDescriptor.Boolean;
						else
							result = TypeDescriptor.Any;
					}

					// Every literal, including null, is marked as a compile-time constant carrying
					// its value; BooleanNegation folding and CheckSameCurrencyCode read IsCTE and
					// Value later.
					result = new TypedValue(result) { IsCTE = true, Value = cv.Value };

					break;

				case NodeKind.FieldValue:
					FieldNode fieldNode = (FieldNode)node;

					// A field reference takes the type of its Details sub-tree when one is
					// attached; otherwise it is Any.
					if (fieldNode.Details != null)
						result = GetExpressionType(fieldNode.Details, fieldRefs, status);
					else
						result = TypeDescriptor.Any;

					break;

				case NodeKind.Relationship:
					RelationshipNode relationshipNode = (RelationshipNode)node;
					// Without an explicit context the relationship starts from the default context
					// in status; otherwise the context expression is typed first.
					TypedValue context = relationshipNode.Context is null 
							? GetDefaultContext(status) 
							: GetExpressionType(relationshipNode.Context, fieldRefs, status);

					// all collections are implemented as business objects in the expression validator, even if in reality they are Tables of a different type
					// however validated lists are not functioning as BOs, so we will return them as Antypes

					if (context.Type.ExpressionType == HEATExpressionType.BusinessObject)
					{
						// Only a business-object context can be navigated; each kind below either
						// yields a business object of the related table or falls back to Any.
						switch (relationshipNode.RelationshipKind)
						{
							case RelationshipKind.ChildrenByTable:
								{
									// The related table key is built as TypeName, a hash sign,
									// then SubtypeName; for example TypeName "A" and SubtypeName
									// "B" give "A#B".
									string busObjName = relationshipNode.TypeName + "#" + relationshipNode.SubtypeName;
									ITableMetaData? relatedTable = status.Registry.Get<ITableMetaData>(busObjName, status.context, status.outerConnection);

									if (relatedTable is null || context.Type.TableMetaData is null)
									{
										result = TypeDescriptor.Any;
										break;
									}

									// Children-by-table navigation also needs a relationship with
									// the node's Tag between the context table and the related
									// table; a missing table or relationship yields Any.
									Relationship? relationship = context.Type.TableMetaData.FindRelationship(status.context, relatedTable, relationshipNode.Tag, status.outerConnection);

									if (relationship is null)
									{
										result = TypeDescriptor.Any;
										break;
									}

									result = new TypedValue() { Type = new TypeDescriptor() { ExpressionType = HEATExpressionType.BusinessObject, TableMetaData = relatedTable } };
									break;
								}

							// Resolves the related table the same way, but this kind does not look
							// for a relationship between the tables.
							case RelationshipKind.CollectionTagRequired:
								{
									string busObjName = relationshipNode.TypeName + "#" + relationshipNode.SubtypeName;
									ITableMetaData? relatedTable = status.Registry.Get<ITableMetaData>(busObjName, status.context, status.outerConnection);

									if (relatedTable is null || context.Type.TableMetaData is null)
									{
										result = TypeDescriptor.Any;
										break;
									}
										
									result = new TypedValue() { Type = new TypeDescriptor() { ExpressionType = HEATExpressionType.BusinessObject, TableMetaData = relatedTable } };
									break;
								}

							case RelationshipKind.CollectionTag:
								result = TypeDescriptor.Any;
								break;

							case RelationshipKind.SQLForEach:
								result = TypeDescriptor.Any;
								break;

							case RelationshipKind.Recurring:
								result = TypeDescriptor.Any;
								break;

							case RelationshipKind.CollectionTagAdvanceSearch:
							case RelationshipKind.CollectionTagSimpleSearch:
							case RelationshipKind.CollectionTagSnapshot:

								// Search and snapshot collections resolve only when written
								// without a context and status names another table; the registry
								// result for that table is used as is.
								if (!(relationshipNode.Context is null))
									result = TypeDescriptor.Any;
								else if (status.otherTableRef is null)
									result = TypeDescriptor.Any;
								else
								{
									var otherTableMetaData = status.Registry.Get<ITableMetaData>(status.otherTableRef, status.context, status.outerConnection);

									result = new TypedValue() { Type = new TypeDescriptor() { ExpressionType = HEATExpressionType.BusinessObject, TableMetaData = otherTableMetaData } };
								}
								break;

							case RelationshipKind.CollectionNamedFilter:
								result = TypeDescriptor.Any;
								break;

							case RelationshipKind.LookupField:
								{
									// Lookup navigation finds the named field on the context
									// table, follows its link to the target table, and requires a
									// relationship between the two tables (found without a tag)
									// before returning a business object of the target.
									ITableMetaData currentTable = context.Type.TableMetaData;

									IFieldMetaData? field = ExpressionParser2.GetObjectField(currentTable, null, relationshipNode.Field, status.context);

									if (field is null || field.Link is null || field.Link.LinkTableRef is null)
									{
										result = TypeDescriptor.Any;
										break;
									}

									var relatedTableName = field.Link.LinkTableRef;

									ITableMetaData? relatedTable = status.Registry.Get<ITableMetaData>(relatedTableName, status.context, status.outerConnection);
									if (relatedTable is null)
									{
										result = TypeDescriptor.Any;
										break;
									}

									Relationship? relationship = context.Type.TableMetaData.FindRelationship(status.context, relatedTable, status.outerConnection);
									if (relationship is null)
									{
										result = TypeDescriptor.Any;
										break;
									}

									result = new TypedValue() { Type = new TypeDescriptor() { ExpressionType = HEATExpressionType.BusinessObject, TableMetaData = relatedTable } };
									break;
								}

							case RelationshipKind.MappedCollectionTag:
							case RelationshipKind.WorkgroupCollectionTag:
							case RelationshipKind.RelatedWorkgroupCollectionTag:

								result = TypeDescriptor.Any;
								break;

							default:
								result = TypeDescriptor.Any;
								break;
						}
					}
					else
						result = TypeDescriptor.Any;

					break;

				case NodeKind.WildCard:
					{
						// A selection reads a field from its container, or from the default
						// context when no container is written.
						SelectionNode selectNode = (SelectionNode)node;
						TypedValue? selectContext = null;

						if (selectNode.Container is null)
							selectContext = GetDefaultContext(status);
						else
							selectContext = GetExpressionType(selectNode.Container, fieldRefs, status);

						if (selectContext.Type.ExpressionType == HEATExpressionType.BusinessObject)
						{
							// Object selectors and sub-selectors are not typed further and give
							// Any.
							if (selectNode.IsObjectSelector || selectNode.SubSelector != null)
								result = TypeDescriptor.Any;
							else
							{
								var selectedTableMetaData = selectContext.Type.TableMetaData;

								// The out argument can replace selectedTableMetaData with the
								// table where the field was actually found, so the validated-field
								// lookup below checks that table.
								IFieldMetaData? field = ExpressionParser2.GetObjectField(selectedTableMetaData, status.fieldResolvers, selectNode.Selector, out selectedTableMetaData, status.context);

								TypedValue targetType;
								if (field is null)
									targetType = TypeDescriptor.Any;
								else
									targetType = new()
									{
										Type = new() { ExpressionType = ExpressionParser2.ToMetadataExpressionType(field.DataType) }
									};

								IValidatedFieldMetaData? validatedTargetField = null;
								// When the selector is a validated field whose validation list is
								// backed by a pure validation object, the field metadata and the
								// list data (loaded without a condition) are attached to the
								// result's descriptor.
								if (selectedTableMetaData != null && selectedTableMetaData.ValidatedFields != null && selectedTableMetaData.ValidatedFields.TryGetValue(selectNode.Selector, out validatedTargetField))
								{
									var valList = status.Registry.Get<IValidationListDefinition>(validatedTargetField.ValidatorRef, status.context, status.outerConnection);

									var valListBOMetaData = valList is null ? null : status.Registry.Get<ITableMetaData>(valList.TableRef, status.context, status.outerConnection); // table ref

									if (valListBOMetaData != null && valListBOMetaData.PureValidationObject)
									{
										ValidationListClientDataContainer valListClientContainer = ValidationListDataController.GetValidationListDataWithoutCondition(selectedTableMetaData.TableRef, selectNode.Selector, "", null, status.context);

										targetType.Type.ValidatedFieldMetaData = validatedTargetField;
										targetType.Type.ValidationListClientDataContainer = valListClientContainer;

										if (!(selectNode.Qualifiers is null))
										{
											// The "language" qualifier is matched
											// case-insensitively. With no such qualifier or no
											// arguments the culture is "current"; a constant Text
											// argument sets it to that string; a non-constant
											// argument leaves it unset. With no qualifiers at all
											// the culture is not set.
											var cultureQualifier = selectNode.Qualifiers.Find(q => string.Equals(q.QualifierName, "language", StringComparison.OrdinalIgnoreCase));
											if (cultureQualifier is null || cultureQualifier.Arguments is null || cultureQualifier.Arguments.IsNullOrEmpty())
												targetType.Type.ValidationListCulture = "current";
											else
											{
												TypedValue cultureExprNode = GetExpressionType(cultureQualifier.Arguments[0], fieldRefs, status);
												if ((cultureExprNode.IsCTE) && (cultureExprNode.Type == TypeDescriptor.Text))
													targetType.Type.ValidationListCulture = (string)cultureExprNode.Value!;
											}
										}
									}
								}
								result = targetType;
							}
						}
						else
						{
							result = TypeDescriptor.Any;
						}
					}
					break;

				case NodeKind.Condition:
					ConditionNode condition = (ConditionNode)node;

					// Both branches are typed, but the condition itself is not visited. The result
					// is the first of Text, DateTime, Currency, Number, Boolean and
					// RegularExpression that either branch has. For example, Number with Text
					// gives Text, and Null with Number gives Number. The result is Null only when
					// both branches are Null.
					TypeDescriptor typeWhenTrue = GetExpressionType(condition.WhenTrue, fieldRefs, status).Type;
					TypeDescriptor typeWhenFalse = GetExpressionType(condition.WhenFalse, fieldRefs, status).Type;

					if (typeWhenTrue == TypeDescriptor.Text || typeWhenFalse == TypeDescriptor.Text)
						result = TypeDescriptor.Text;
					else if (typeWhenTrue == TypeDescriptor.DateTime || typeWhenFalse == TypeDescriptor.DateTime)
						result = TypeDescriptor.DateTime;
					else if (typeWhenTrue == TypeDescriptor.Currency || typeWhenFalse == TypeDescriptor.Currency)
						result = TypeDescriptor.Currency;
					else if (typeWhenTrue == TypeDescriptor.Number || typeWhenFalse == TypeDescriptor.Number)
						result = TypeDescriptor.Number;
					else if (typeWhenTrue == TypeDescriptor.Boolean || typeWhenFalse == TypeDescriptor.Boolean)
						result = TypeDescriptor.Boolean;
					else if (typeWhenTrue == TypeDescriptor.RegularExpression || typeWhenFalse == TypeDescriptor.RegularExpression)
						result = TypeDescriptor.RegularExpression;
					else if (typeWhenTrue == TypeDescriptor.Null && typeWhenFalse == TypeDescriptor.Null)
						result = TypeDescriptor.Null;
					else
						result = TypeDescriptor.Any;
					break;

				case NodeKind.UnaryOperator:
					UnaryNode unaryNode = (UnaryNode)node;

					switch (unaryNode.Op)
					{
						case UnaryOp.Negation:
						case UnaryOp.BinaryComplement:
							// Arithmetic negation and complement are always Number; their operand
							// is not visited.
							result = TypeDescriptor.Number;
							break;

						case UnaryOp.BooleanNegation:
							TypedValue op = GetExpressionType(unaryNode.Arg, fieldRefs, status);
							// A constant Boolean operand is folded, so negating the constant true
							// yields the constant false.
							if (op.IsCTE && (op.Type == TypeDescriptor.Boolean))
								result = new TypedValue(TypeDescriptor.Boolean) { IsCTE = true, Value = !(bool)op.Value! };
							else
								result = TypeDescriptor.Boolean;
							break;

						default:
							result = TypeDescriptor.Any;
							break;
					}

					break;

				case NodeKind.BinaryOperator:
					BinaryNode binaryNode = (BinaryNode)node;

					switch (binaryNode.Op)
					{
						case BinaryOp.Equal:
						case BinaryOp.GreaterThanOrEqual:
						case BinaryOp.GreaterThan:
						case BinaryOp.NotEqual:
						case BinaryOp.LessThanOrEqual:
						case BinaryOp.LessThan:
						case BinaryOp.Like:
						case BinaryOp.Matches:
						case BinaryOp.NotLike:
							// Comparisons and pattern matches are always Boolean, and their
							// operands are not typed here.
							result = TypeDescriptor.Boolean;
							break;

						case BinaryOp.Plus:
							{
								// We have the special case of the plus operator, which could mean strnig concatenation or number addition
								TypeDescriptor left = GetExpressionType(binaryNode.Left, fieldRefs, status).Type;
								TypeDescriptor right = GetExpressionType(binaryNode.Right, fieldRefs, status).Type;

								// Text on either side means concatenation and wins, then Currency.
								// Two Nulls stay Null, and everything else, such as Boolean plus
								// Number or Null plus Number, is Number.
								if (left == TypeDescriptor.Text || right == TypeDescriptor.Text)
									result = TypeDescriptor.Text;
								else if (left == TypeDescriptor.Currency || right == TypeDescriptor.Currency)
									result = TypeDescriptor.Currency;
								else if (left == TypeDescriptor.Null && right == TypeDescriptor.Null)
									result = TypeDescriptor.Null;
								else
									result = TypeDescriptor.Number;
							}
							break;

						case BinaryOp.Minus:
						case BinaryOp.Multiplication:
							// Because || short-circuits, the right operand is typed only when the
							// left one is not Currency.
							if (GetExpressionType(binaryNode.Left, fieldRefs, status).Type == TypeDescriptor.Currency || GetExpressionType(binaryNode.Right, fieldRefs, status).Type == TypeDescriptor.Currency)
								result = TypeDescriptor.Currency;
							else
								result = TypeDescriptor.Number;
							break;

						case BinaryOp.Remainder:
						case BinaryOp.Power:
							// Only the left operand decides: Currency % Number gives Currency,
							// while Number ^ Currency gives Number.
							if (GetExpressionType(binaryNode.Left, fieldRefs, status).Type == TypeDescriptor.Currency)
								result = TypeDescriptor.Currency;
							else
								result = TypeDescriptor.Number;
							break;

						case BinaryOp.BinaryOr:
						case BinaryOp.BinaryAnd:
						case BinaryOp.BinaryShiftLeft:
						case BinaryOp.BinaryShiftRight:
						case BinaryOp.BinaryXor:
							result = TypeDescriptor.Number;
							break;

						case BinaryOp.Navigation: // Not supported anymore
							result = TypeDescriptor.Any;
							break;

						default:
							result = TypeDescriptor.Any;
							break;
					}

					break;

				case NodeKind.ValueLikeExpressions:
					result = TypeDescriptor.Any;
					break;

				case NodeKind.FunctionCall:
					FunctionNode functionNode = (FunctionNode)node;
					// The second argument to FindFunctionImpl is true. An unknown function types
					// as Any.
					var funcImpl = ExpressionFunctionImpl.FindFunctionImpl(functionNode.FunctionName, true);

					if (funcImpl is null)
						result = TypeDescriptor.Any;
					else if (funcImpl.ResultExpressionType.TypeFunc != null)
					{
						// A call with fewer arguments than the minimum gets Any without typing its
						// arguments; otherwise all argument types are computed and passed to the
						// function's own type rule along with Any and status.
						if (functionNode.Arguments.Count < funcImpl.MinimumArgumentCount)
							result = TypeDescriptor.Any;
						else
						{
							List<TypedValue> functionParameters = functionNode.Arguments.Select(a => GetExpressionType(a, fieldRefs, status)).ToList();

							result = funcImpl.ResultExpressionType.TypeFunc(functionNode, functionParameters, TypeDescriptor.Any, status);
						}
					}
					else
						result = funcImpl.ResultExpressionType is null ? TypeDescriptor.Any : funcImpl.ResultExpressionType.Type;

					break;

				case NodeKind.SubExpression:
					SubExpressionNode subNode = (SubExpressionNode)node;
					// The nested initializer sets IsSubExpression on the Type object held by the
					// new TypedValue. DoImplicitConversions later uses that flag to reject
					// converting a sub-expression to Text.
					result = new TypedValue(GetExpressionType(subNode.Expr.Tree, fieldRefs, status)!) {Type = {IsSubExpression = true}};
					break;

				case NodeKind.Qualifier:
					// Qualifier nodes are typed as RegularExpression.
					result = TypeDescriptor.RegularExpression;
					break;

				case NodeKind.Lookup:
					result = TypeDescriptor.Any;
					break;

				case NodeKind.StoredExpression:
					var storedExpression = GetStoredExpression((StoredExpressionNode)node, status);
					// A resolved stored expression's declared DataType string is parsed into a
					// descriptor; an unresolved one gives Any.
					result = storedExpression != null ? TypeDescriptor.FromString(storedExpression.DataType) : TypeDescriptor.Any;
					break;

				default:
					result = TypeDescriptor.Any;
					break;
			}

			status.depth--;

			return result;
		}

		/// <summary>
		/// Acts only when the operand types differ. The common type is chosen by the precedence
		/// Text, then Currency, then Number; the operand that already has it is left alone and the
		/// other one is converted. For example, Number left and Text right converts the left side
		/// to Text, and Currency left and Number right converts the right side to Currency. Pairs
		/// with none of the three types, such as Boolean and DateTime, are left untouched.
		/// </summary>
		private static void ConvertToCommonType(BinaryNode bn, ExpressionExtensions.OpInfo binOpInfo, TypedValue leftType, TypedValue rightType, ExpressionStatus.Status status, ref bool not)
		{
			if (leftType.Type != rightType.Type)
			{
				// True means the left operand is the one to convert; each left-side match below
				// clears it so the right operand is converted instead.
				bool convertNode = true;
				TypeDescriptor? commonType = null;

				// Convert to text
				if (leftType.Type == TypeDescriptor.Text)
				{
					commonType = TypeDescriptor.Text;
					convertNode = false;
				}
				else if (rightType.Type == TypeDescriptor.Text)
					commonType = TypeDescriptor.Text;

				// Convert to currency
				else if (leftType.Type == TypeDescriptor.Currency)
				{
					commonType = TypeDescriptor.Currency;
					convertNode = false;
				}
				else if (rightType.Type == TypeDescriptor.Currency)
					commonType = TypeDescriptor.Currency;

				// Convert to number
				else if (leftType.Type == TypeDescriptor.Number)
				{
					commonType = TypeDescriptor.Number;
					convertNode = false;
				}
				else if (rightType.Type == TypeDescriptor.Number)
					commonType = TypeDescriptor.Number;

				if (!(commonType is null))
				{
					if (convertNode)
					{
						ExpressionValidator.DoImplicitConversions(bn.Left, commonType, leftType, status, ref not);
						// A replacement built by the conversion is swapped into the binary node,
						// and the flag in status records that the tree changed.
						if (leftType.ReplacementNode != null)
						{
							bn.Left = leftType.ReplacementNode;
							status.transformationsApplied = true;
						}
					}
					else
					{
						ExpressionValidator.DoImplicitConversions(bn.Right, commonType, rightType, status, ref not);
						if (rightType.ReplacementNode != null)
						{
							bn.Right = rightType.ReplacementNode;
							status.transformationsApplied = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Only two constant Currency operands can be compared here, since only constants carry a
		/// Currency value; a mismatch is reported as a warning, not an error.
		/// </summary>
		private void CheckSameCurrencyCode(IExpressionNode node, ExpressionExtensions.OpInfo binOpInfo, TypedValue left, TypedValue right, ExpressionStatus.Status status)
		{
			if (left.Type == TypeDescriptor.Currency && left.IsCTE && right.Type == TypeDescriptor.Currency && right.IsCTE)
			{
				if (((Currency)left.Value!).Code != ((Currency)right.Value!).Code)
				{
					status.AddWarning(node,
						S._S("Cannot apply <code>{0}></code> to currency values with different currency codes: <code>{1}</code> and <code>{2}</code>.",
						binOpInfo.Image,
						((Currency)left.Value!).Code,
						((Currency)right.Value!).Code));
				}
			}
		}
	}
}
