/*
 * Type-checks literal and field nodes of a parsed expression against the type the surrounding
 * expression requires, as part of the partial ExpressionValidator. CheckLiteral switches on the
 * required expression type and tries to coerce the node's CLR value into it. Each coercion reports
 * an error, warning, info or simplification message on the shared status object. When
 * status.doTransformations is set it often rewrites the node's value in place and sets
 * status.transformationsApplied. CheckField does no checking of its own and hands a field's detail
 * expression back to CheckExpression2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions;
using SerializationHelper;
using Infrastructure;

namespace DataLayer.Expressions
{
	/// <summary>
	/// Naming/Contract Conventions
	/// GOOD->BAD
	/// fieldName = Non-existant, but validly formed string such as a Guid or Name
	/// field = An existing field in the metadata
	/// fieldValue = The literal value of field (may or may not be defined) given it's scope or referenceRecID
	/// 
	/// if (GOOD->BAD && message) then fieldName is valid
	/// if (GOOD->BAD && !message) then fieldValue is valid
	/// if (BAD->GOOD && message) then fieldValue is invalid
	/// if (BAD->GOOD && !message) then fieldName is invalid
	/// 
	/// if (expected==FieldType.X || expected==FieldType.Y) then you are probably doing it wrong
	/// 
	/// if (A->B && !C->D) then C is a string subexpression and must be converted to type A
	/// 
	/// </summary>
	public partial class ExpressionValidator
	{
		/// <summary>
		/// Returns the literal's type, whether it is a compile-time evaluable constant (IsCTE),
		/// whether errors were found, and the value after coercion. The ref flag not is a pending
		/// negation from the caller: only the Boolean branch consumes it, and it clears it when the
		/// negation has been folded into the node. Except for the null and string-subexpression
		/// early exits, every path ends in CheckValidationValue.
		/// </summary>
		private TypedValue CheckLiteral(IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status, ref bool not)
		{
			var lNode = (LiteralNode)node;

			// A null literal is accepted as a Null-typed constant whatever type is required, and
			// skips CheckValidationValue. After this, lNode.Value is known to be non-null, so the
			// ToString and GetType calls below cannot fail on null.
			if (lNode.Value == null)
				return new TypedValue { Type = TypeDescriptor.Null, IsCTE = true, Value = null };
			var literalValueType = lNode.Value.GetType();
			// isCTE and hasErrors start optimistic, and each branch only lowers them. Some
			// failures clear isCTE without setting hasErrors, so a non-constant result does not
			// always mean an error was reported.
			var isCTE = true;
			var hasErrors = false;

			//Special Case for when a subexpression is actually a string image of another expression and not a valid field name
			if (requiredType.IsSubExpression && lNode.Value is string)
			{
				// The string is passed through untouched as a constant of the required
				// subexpression type, and none of the conversion rules below apply to it.
				return new TypedValue { Type = new TypeDescriptor(requiredType.ExpressionType, isSubExpression: true, cteRequired: true), IsCTE = true, Value = lNode.Value };
			}

			//validate currency literals
			if (literalValueType == typeof(Currency))
			{
				// This code check runs for any required type, before the switch, so a Currency
				// literal with an unknown code is reported even where a Boolean or Number is
				// expected. The suggestion list is built from every code CurrencyController
				// returns.
				var code = ((Currency)lNode.Value).Code;
				if (!CurrencyController.IsValidCurrencyCode(code, status.context, status.outerConnection))
				{
					status.AddError(lNode, S._S("<code>{0}</code> is not a valid currency code{1}", code,
						   ExpressionSuggestions.ChoicesOrDoYouMean(code,
						   CurrencyController.GetCurrencyList(status.context, status.outerConnection).Select(ci => ci.CurrencyCode), status)));
				}
			}

			Currency computedCurrency;
			TypedValue result;

			switch (requiredType.ExpressionType)
			{
				case HEATExpressionType.Boolean:

					#region Boolean
					var tmpBool = false;
					if (literalValueType == typeof(string) || literalValueType.IsEnum)
					{
						// The text is lowercased before parsing, so the accepted Boolean spellings
						// are matched regardless of case.
						if (!ExpressionUtils.TryParseBoolean(lNode.Value.ToString().ToLower(), out tmpBool))
						{
							// Only an empty string is silently treated as false, and only in
							// transformation mode. In validation-only mode an empty string takes
							// the error branch below.
							if (status.doTransformations && String.IsNullOrEmpty(lNode.Value.ToString()))
							{
								status.AddSimplificationMessage(node, S._S("The empty string is used where a Boolean value is required.  It has been replaced with <b>false</b>."));
							}
							else
							{
								status.AddError(node, S._S("The text value <code>{0}</code> cannot be converted to a Boolean value.",
									ExpressionPrinter.DisplayValue(lNode, status)));
								isCTE = false;
								hasErrors = true;
							}
						}
						else
							if (status.doTransformations)
						{
							status.AddSimplificationMessage(S._S("The text value <code>{0}</code> is used where a Boolean value is required.  It has been replaced with <b>{1}</b>.",
								ExpressionPrinter.DisplayValue(lNode, status), tmpBool.ToString().ToLower()));
						}
						else
						{
							status.AddInfo(node, S._S("The text value <code>{0}</code> will be implicitly converted to a Boolean value when this expression is executed.  Please change it to a Boolean literal.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
					}
					else if (literalValueType == typeof(int) || literalValueType == typeof(byte) || literalValueType == typeof(short) ||
						literalValueType == typeof(long) || literalValueType == typeof(float) || literalValueType == typeof(double))
					{
						// Convert.ToBoolean maps zero to false and any other number to true, so 0
						// gives false and 2.5 gives true.
						tmpBool = Convert.ToBoolean(lNode.Value);
						if (status.doTransformations)
						{
							status.AddSimplificationMessage(S._S("The Number literal <code>{0}</code> is used where a Boolean value is required.  It has been replaced with a Boolean value.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
						else
						{
							status.AddInfo(node, S._S("The Number literal <code>{0}</code> will be implicitly converted to a Boolean value when this expression is executed.  Please change it to a Boolean literal.  This conversion may be removed in a future release.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
					}
					else if (literalValueType == typeof(Currency))
					{
						// The currency code is dropped and only the amount decides the result,
						// using the same zero/non-zero rule.
						tmpBool = Convert.ToBoolean(((Currency)lNode.Value).Value);
						if (status.doTransformations)
						{
							status.AddSimplificationMessage(S._S("The Currency literal <code>{0}</code> is used where a Boolean value is required.  It has been replaced with a Boolean value.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
						else
						{
							status.AddInfo(node, S._S("The Currency literal <code>{0}</code> will be implicitly converted to a Boolean value when this expression is executed.  Please change it to a Boolean literal.  This conversion may be removed in a future release.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
					}
					else if (literalValueType == typeof(bool))
					{
						tmpBool = (bool)lNode.Value;
					}
					else
					{
						status.AddWarning(node, S._S("The literal <code>{0}</code> cannot be converted to a Boolean value.", lNode.Value));
						isCTE = false;
						hasErrors = true;
					}

					// The pending negation is applied by XOR. For example, a literal true with not
					// set gives false, and a literal 0 with not clear gives false.
					result = new TypedValue { Type = TypeDescriptor.Boolean, IsCTE = isCTE, HasErrors = hasErrors, Value = tmpBool ^ not };
					// The node is rewritten only when the folded result is a constant that differs
					// from the stored value. For example, bool true with not set becomes false and
					// not is cleared, because the node itself now carries the negation. If the
					// value is unchanged, not stays set for the caller to handle.
					if (status.doTransformations && result.IsCTE && !object.Equals(lNode.Value, result.Value))
					{
						lNode.Value = result.Value;
						status.transformationsApplied = true;
						not = false;
					}
					#endregion

					break;

				case HEATExpressionType.Number:

					#region Number
					// dynamic lets tmpNum hold an int, long, double, decimal or null, and that
					// runtime type ends up in both the result and the rewritten node.
					dynamic tmpNum = null;
					if (literalValueType == typeof(string) || literalValueType.IsEnum)
					{
						bool isValidNumber = true;
						long tmpLng;
						double tmpDouble;
						// Integers are tried first, so whole-number text keeps an integral type.
						// Double.TryParse without a culture argument uses the current culture, so
						// "1.5" may or may not parse depending on the decimal separator.
						if (!Int64.TryParse(lNode.Value.ToString().ToLower(), out tmpLng))
						{
							if (!Double.TryParse(lNode.Value.ToString(), out tmpDouble))
							{
								isValidNumber = false;
								isCTE = false;
							}
							else
								tmpNum = tmpDouble;
						}
						else
							tmpNum = tmpLng >= Int32.MinValue && tmpLng <= Int32.MaxValue ? (Int32)tmpLng : tmpLng;
						if (isValidNumber)
						{
							if (status.doTransformations)
							{
								status.AddSimplificationMessage(S._S("The text value <code>{0}</code> is used where a Number value is required.  It has been replaced with <code>{1}</code>.",
									ExpressionPrinter.DisplayValue(lNode, status), tmpNum));
								status.transformationsApplied = true;
								lNode.Value = tmpNum;
							}
							else
							{
								status.AddInfo(node, S._S("The text value <code>\"{0}\"</code> will be implicitly converted to a Number value when this expression is executed.  Please change it to a Number literal.  This conversion may be removed in a future release.",
									ExpressionPrinter.DisplayValue(lNode, status)));
							}
						}
						else
						{
							// Empty text is the one unparseable string with special handling: it
							// becomes 0 when transforming, and otherwise draws a warning without
							// setting hasErrors. isCTE is already false here, so the result value
							// stays null.
							if (status.doTransformations && lNode.Value.ToString() == "")
							{
								status.AddSimplificationMessage(S._S("An empty text value is used where a Number value is required.  It has been replaced with <code>0</code>."));
								lNode.Value = 0;
								status.transformationsApplied = true;
							}
							else if (lNode.Value.ToString() == "")
							{
								status.AddWarning(node, S._S("The empty string cannot be converted to a Numeric value.  However, there were a few places in the past where this was allowed.  Please use 0 instead."));
							}
							else
							{
								status.AddError(node, S._S("The text value <code>{0}</code> cannot be converted to a Numeric value.",
									ExpressionPrinter.DisplayValue(lNode, status)));
								hasErrors = true;
							}
						}
					}
					else if (literalValueType == typeof(int) || literalValueType == typeof(byte) || literalValueType == typeof(short) ||
						literalValueType == typeof(long) || literalValueType == typeof(float) || literalValueType == typeof(double) ||
						literalValueType == typeof(decimal))
					{
						// Native numeric values, decimal included, are accepted as they are with
						// no message.
						tmpNum = lNode.Value;
					}
					else if (literalValueType == typeof(Currency))
					{
						// Only the amount is kept, and the currency code is lost when the node is
						// rewritten.
						tmpNum = ((Currency)lNode.Value).Value;
						if (status.doTransformations)
						{
							status.AddSimplificationMessage(S._S("The Currency value <code>{0}</code> is used where a Number value is required.  It has been replaced with a Number value.",
								ExpressionPrinter.DisplayValue(lNode, status)));
							status.transformationsApplied = true;
							lNode.Value = tmpNum;
						}
						else
						{
							status.AddInfo(node, S._S("The Currency value <code>{0}</code> will be implicitly converted to a Number value when this expression is executed.  Please use a Number literal instead.  This conversion may be removed in a future release.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
					}
					else if (literalValueType == typeof(bool))
					{
						// true becomes int 1 and false becomes int 0.
						tmpNum = (bool)lNode.Value ? 1 : 0;
						if (status.doTransformations)
						{
							status.AddSimplificationMessage(node, S._S("The Boolean value <code>{0}</code> is used where a Number value is required.  It has been replaced with <code>{1}</code>.",
								ExpressionPrinter.DisplayValue(lNode, status), tmpNum));
							lNode.Value = tmpNum;
							status.transformationsApplied = true;
						}
						else
						{
							status.AddWarning(node, S._S("The Boolean value <code>{0}</code> will be implicitly converted to a Number value (0 or 1) when this expression is executed.  Please use a Number literal instead.  This conversion may be removed in a future release.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
					}
					else
					{
						status.AddWarning(node, S._S("The value <code>{0}</code> cannot be converted to a Number value.",
							ExpressionPrinter.DisplayValue(lNode, status)));
						isCTE = false;
						hasErrors = true;
					}
					result = new TypedValue { Type = TypeDescriptor.Number, IsCTE = isCTE, HasErrors = hasErrors, Value = tmpNum };
					#endregion

					break;

				case HEATExpressionType.Currency:

					#region Currency
					
					// tmpCur may end up holding a Currency, a decimal, a double or null, depending
					// on which branch produced it.
					dynamic tmpCur = null;
					if (literalValueType == typeof(string) || literalValueType.IsEnum)
					{
						// Text is tried first as a full Currency literal, then as a bare decimal.
						// Only if both fail is it reported, and then isCTE is cleared without
						// setting hasErrors.
						if (!Currency.TryParse(lNode.Value.ToString().ToLower(), out computedCurrency))
						{
							decimal tmpDec;
							if (!Decimal.TryParse(lNode.Value.ToString(), out tmpDec))
							{
								status.AddWarning(node, S._S("The text value <code>{0}</code> cannot be converted to a Currency value.", 
										ExpressionPrinter.DisplayValue(lNode, status)));
								isCTE = false;
							}
							else
								tmpCur = tmpDec;
						}
						else
							tmpCur = computedCurrency;
						// isCTE is still true here only when one of the two parses succeeded, so
						// the rewrite and info messages never see unparsed text.
						if (isCTE)
						{
							if (status.doTransformations)
							{
								status.AddSimplificationMessage(S._S("The text value <code>{0}</code> is used where a Currency value is required.  It has been replaced with a Number value.",
									ExpressionPrinter.DisplayValue(lNode, status)));
								status.transformationsApplied = true;
								lNode.Value = tmpCur;
							}
							else
							{
								status.AddInfo(node, S._S("The text value <code>{0}</code> will be implicitly converted to a Currency value when this expression is executed.  Please change it to a Currency literal.  This conversion may be removed in a future release.",
									ExpressionPrinter.DisplayValue(lNode, status)));
							}
						}
					}
					else if (literalValueType == typeof(int) || literalValueType == typeof(byte) || literalValueType == typeof(short)
						|| literalValueType == typeof(long) || literalValueType == typeof(float) || literalValueType == typeof(double))
					{
						try
						{
							// Convert.ToDecimal throws OverflowException for values outside
							// decimal's range, such as a double of 1e30. That case is reported as
							// info and the result is left non-constant with a null value.
							tmpCur = Convert.ToDecimal(lNode.Value);
						}
						catch (OverflowException)
						{
							status.AddInfo(S._S("The Number value <code>{0}</code> is out of the range of a Currency value.", lNode.Value));
							isCTE = false;
						}
						if (isCTE)
						{
							if (status.doTransformations)
							{
								status.transformationsApplied = true;
								status.AddSimplificationMessage(S._S("The Number value <code>{0}</code> is used where a Currency is required.  It has been replaced with a decimal value which will be converted to a Currency with the default currency code when the expression is executed.",
											lNode.Value));
								lNode.Value = tmpCur;
							}
							else
							{
								status.AddInfo(S._S("The Number value <code>{0}</code> is used where a Currency is required.  It will be converted to a currency value with the default currency code when the expression is executed.",
									ExpressionPrinter.DisplayValue(lNode, status)));
							}
						}
					}
					else if (literalValueType == typeof(decimal))
					{
						// A decimal is kept as is. The default currency code is applied only at
						// execution time, so the node is not rewritten even in transformation
						// mode.
						tmpCur = lNode.Value;
						status.AddInfo(S._S("The Number value <code>{0}</code> is used where a Currency is required.  It will be converted to a currency value with the default currency code when the expression is executed.",
								ExpressionPrinter.DisplayValue(lNode, status)));
					}
					else if (literalValueType == typeof(Currency))
					{
						var cVal = (Currency)lNode.Value;
						// The code was already checked before the switch, so an invalid code is
						// reported here a second time through the same message. The value is still
						// passed through as a constant.
						if (!CurrencyController.IsValidCurrencyCode(cVal.Code, status.context, status.outerConnection))
						{
							status.AddError(lNode, S._S("<code>{0}</code> is not a valid currency code{1}", cVal.Code,
								ExpressionSuggestions.ChoicesOrDoYouMean(cVal.Code,
								CurrencyController.GetCurrencyList(status.context, status.outerConnection).Select(ci => ci.CurrencyCode), status)));
						}
						tmpCur = lNode.Value;
					}
					else if (literalValueType == typeof(bool))
					{
						// Unlike the Number branch, which produces int 0 or 1, this produces the
						// doubles 0.0 or 1.0.
						tmpCur = (bool)lNode.Value ? 1d : 0d;
						if (status.doTransformations)
						{
							status.AddSimplificationMessage(node, S._S("The Boolean value <code>{0}</code> is used where a Currency or Number value is required.  It has been replaced with <code>{1}</code>.",
								ExpressionPrinter.DisplayValue(lNode, status), tmpCur));
							lNode.Value = tmpCur;
							status.transformationsApplied = true;
						}
						else
						{
							status.AddWarning(node, S._S("The Boolean value <code>{0}</code> will be implicitly converted to a Number value (0.0 or 1.0) when this expression is executed.  Please use a Number literal instead.  This conversion may be removed in a future release.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
					}
					else
						isCTE = false;
					result = new TypedValue { Type = TypeDescriptor.Currency, IsCTE = isCTE, HasErrors = hasErrors, Value = tmpCur };
					#endregion

					break;

				case HEATExpressionType.Text:

					#region Text
					// Strings and enum values are already acceptable as text. Every other type is
					// either rewritten to its ToString image or reported with an info message.
					if (literalValueType != typeof(string) && !literalValueType.IsEnum)
					{
						if (status.doTransformations)
						{
							status.AddSimplificationMessage(node, S._S("The value <code>{0}</code> has been replaced with a quoted Text value.",
								ExpressionPrinter.DisplayValue(lNode, status)));
							status.transformationsApplied = true;
							lNode.Value = lNode.Value.ToString();
						}
						else if (literalValueType != typeof(string) || literalValueType.IsEnum)
						{
							status.AddInfo(node, S._S("The value <code>{0}</code> will be implicitly converted to a Text value.  Using a text literal here will make your expression clearer.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						}
					}
					// The result is always a constant Text value built from ToString, whether or
					// not the node itself was rewritten.
					result = new TypedValue { IsCTE = true, Value = lNode.Value.ToString(), Type = TypeDescriptor.Text };
					#endregion

					break;

				case HEATExpressionType.DateTime:
					#region DateTime
					dynamic tmpDateTime = lNode.Value;
					// Values that are already DateTime or Date pass through unchanged. Only
					// strings are parsed, and any other type is an error.
					if (literalValueType == typeof(DateTime) || literalValueType == typeof(Date))
					{
						tmpDateTime = lNode.Value;
					}
					else if (literalValueType != typeof(string))
					{
						status.AddError(node, S._S("The literal <code>{0}</code> cannot be converted to a DateTime value.  It must be a string literal with a local DateTime image.",
								ExpressionPrinter.DisplayValue(lNode, status)));
						isCTE = false;
						hasErrors = true;
					}
					else
					{
						DateTime tmpDT;
						// Parsing tries the current culture first and falls back to the invariant
						// culture, so "2020-01-31" parses under either. AdjustToUniversal returns
						// a UTC value when the text carries an offset.
						if (!DateTime.TryParse((string)lNode.Value, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out tmpDT) &&
							!DateTime.TryParse((string)lNode.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out tmpDT))
						{
							status.AddError(node, S._S("The string literal <code>\"{0}\"</code> cannot be converted to a DateTime value.  It must be a string literal with a local DateTime image.",
								ExpressionPrinter.DisplayValue(lNode, status)));
							isCTE = false;
							hasErrors = true;
						}
						else
						{
							// On success the node is rewritten with the UTC value even when
							// doTransformations is off, so validation alone changes the expression
							// here.
							tmpDateTime = DateTimeConversions.ToUtc(tmpDT, status.context);
							lNode.Value = tmpDateTime;
						}
					}
					result = new TypedValue { IsCTE = isCTE, HasErrors = hasErrors, Value = tmpDateTime, Type = TypeDescriptor.DateTime };
					#endregion

					break;

				case HEATExpressionType.Guid:
					#region GUID
					dynamic tmpGuid = lNode.Value;
					if (literalValueType != typeof(Guid))
					{
						if (literalValueType == typeof(string))
						{
							Guid tmpG;
							// Guid.TryParse accepts the standard GUID formats. On success the node
							// is rewritten with the Guid whether or not transformations are
							// enabled.
							if (!Guid.TryParse((string)lNode.Value, out tmpG))
							{
								status.AddError(node, S._S("The string literal <code>\"{0}\"</code> cannot be converted to a GUID value.  It must be a string literal with a GUID image.  There are several valid GUID formats; the most common is xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx where each x is a hexicdecimal digit.",
								ExpressionPrinter.DisplayValue(lNode, status)));
								isCTE = false;
								hasErrors = true;
							}
							else
							{
								lNode.Value = tmpG;
								tmpGuid = tmpG;
							}
						}
						else
						{
							// Only Guid and string literals are accepted. A number or any other
							// type is always an error here.
							status.AddError(node, S._S("The literal <code>{0}</code> cannot be converted to a GUID value.  It must be a string literal with a local GUID image.  There are several valid GUID formats; the most common is xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx where each x is a hexicdecimal digit.",
									ExpressionPrinter.DisplayValue(lNode, status)));
							isCTE = false;
							hasErrors = true;
						}
					}
					result = new TypedValue { IsCTE = isCTE, HasErrors = hasErrors, Value = tmpGuid, Type = TypeDescriptor.Guid };
					#endregion

					break;

				default:
					#region Any
                    // Any, BusinessObject and List accept a literal of any type without complaint.
                    // Every other required type that reaches this default branch gets an error,
                    // but the literal is still typed below.
                    if (requiredType.ExpressionType != HEATExpressionType.Any
                        && requiredType.ExpressionType != HEATExpressionType.BusinessObject
                        && requiredType.ExpressionType != HEATExpressionType.List)
                    {
                        status.AddError(node, S._S("The value <code>{0}</code> cannot be used where a {1} value is expected.",
                                ExpressionPrinter.DisplayValue(lNode, status), requiredType.ToString()));
                    }
					// The literal's own type is inferred from its CLR type. Decimal, Guid,
					// DateTime and other types that are not listed stay Any, so a decimal literal
					// here is typed Any rather than Number.
					var cte = HEATExpressionType.Any;
					if (literalValueType == typeof(string) || literalValueType.IsEnum)
					{
						cte = HEATExpressionType.Text;
					}
					else if (literalValueType == typeof(bool))
					{
						cte = HEATExpressionType.Boolean;
					}
					else if (literalValueType == typeof(Currency))
					{
						cte = HEATExpressionType.Currency;
					}
					else if (literalValueType == typeof(int) || literalValueType == typeof(byte) || literalValueType == typeof(short) ||
						literalValueType == typeof(long) || literalValueType == typeof(float) || literalValueType == typeof(double))
					{
						cte = HEATExpressionType.Number;
					}
					// This branch always reports a constant, even after adding the error above,
					// and HasErrors is left unset.
					result = new TypedValue { IsCTE = true, Value = lNode.Value, Type = new TypeDescriptor(cte) };
					#endregion

					break;
			}
			// Runs once on the coerced result, after any in-place rewrite of the node.
			CheckValidationValue(node, requiredType, result, status);
			return result;
		}

		/// <summary>
		/// Field nodes are validated through their parsed Details expression, so the same
		/// requiredType, fieldRefs and not flag reach the full expression checker recursively.
		/// </summary>
		private TypedValue CheckField(IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status, ref bool not)
		{
			var fieldNode = (FieldNode)node;

			if (fieldNode.Details != null)
				return CheckExpression2(fieldNode.Details, fieldRefs, requiredType, status, ref not);
			else
				return TypeDescriptor.Any; //Can't trust the legacy mechanism is right
		}
	}
}
