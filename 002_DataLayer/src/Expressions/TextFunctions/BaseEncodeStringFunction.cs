/*
 * Shared base for two-argument text functions that take a text value and an encoding option.
 * Implementation builds the function descriptor and wires in ValidateArguments for checking and
 * Evaluate for running. Evaluate reads both arguments and upper-cases the option. It then hands
 * them to the subclass's EncodeOrDecode, so subclasses only supply the name and the
 * transformation.
 */
using System.Collections.Generic;
using System.Linq;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using SharedLocalization;
using static DataLayer.ExpressionStatus;
using SaaS.Shared.Collections.Extensions;

namespace DataLayer.Expressions.TextFunctions
{
	/// <summary>
	/// Base class for encode/decode into/from given format custom expression functions.
	/// </summary>
	internal abstract class BaseEncodeStringFunction : IExpressionFunction
	{
		/// <summary>
		/// The option arrives upper-cased and is an empty string when the option argument was null.
		/// </summary>
		protected abstract string EncodeOrDecode(string text, string encodingOption);

		public bool IsEnabled => true;

		abstract public string Name { get; }

		/// <summary>
		/// A new descriptor is built on every get, and ValidateArguments reads it again to obtain
		/// the option argument's name.
		/// </summary>
		public ExpressionFunctionImpl.FunctionImpl Implementation
		{
			get
			{
				return new ExpressionFunctionImpl.FunctionImpl
				{
					Category = "Text Functions",
					Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Reports,
					Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
					MinimumArgumentCount = 2,
					MaximumArgumentCount = 2,
					ResultExpressionType = new ExpressionFunctionImpl.SignatureType
					{
						Type = TypeDescriptor.Text
					},
					ResultType = typeof(string),
					ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
						{
							new ExpressionFunctionImpl.SignatureType
							{
								Type = TypeDescriptor.Text,
								Name = "textValue"
							},
							new ExpressionFunctionImpl.SignatureType
							{
								Type = TypeDescriptor.Text,
								Name = "encodingOption"
							}
						},

					CheckFunc = ValidateArguments,

					Eval = Evaluate
				};
			}
		}

		/// <summary>
		/// Validates that an encoding option is one of the valid options for the function (See <see cref="StringEncodingOptions"/>).
		/// </summary>
		private bool ValidateArguments(FunctionNode node, IList<TypedValue> args, TypeDescriptor a, Status status)
		{
			// An invalid or missing option only adds a warning; the method still returns true, so
			// the expression is accepted.
			if (args.Count < 2 || !IsValidEncodingOption(args[1]))
			{
				var listText = S._S("or");
				status.AddWarning(S._S("The {0} argument of {1} must be one of {2}.", Implementation.ArgumentTypes[1].Name, node.FunctionName, StringEncodingOptions.AllOptions.JoinAsTextualList(option => option, ",", listText)));
			}
			return true;
		}

		/// <summary>
		/// Returns the given encoding option is one of the valid options.
		/// </summary>
		private static bool IsValidEncodingOption(TypedValue arg)
		{
			// A non-constant argument passes, because its value is known only at evaluation; a
			// constant is compared after upper-casing.
			return arg != null && (!arg.IsCTE || StringEncodingOptions.AllOptions.Contains((arg.Value as string)?.ToUpper()));
		}

		private string Evaluate(object[] args, ExpressionEvalContext a)
		{
			string text = ExpressionFunctionImpl.GetTextArg(args, 0, Name);

			// Null or whitespace-only text returns an empty string without reading the option.
			if (string.IsNullOrWhiteSpace(text))
			{
				return "";
			}

			// A null option becomes an empty string, which subclasses receive like any unknown
			// option.
			string encodingOption = (ExpressionFunctionImpl.GetTextArg(args, 1, Name) ?? "").ToUpper();

			return EncodeOrDecode(text, encodingOption);
		}
	}
}
