/*
 * Shape of a stored prompt definition. It holds its name, details and type, and its input format:
 * multiline, fixed length, currency and decimal precision. It also holds defaults, the named
 * object and fields, constraints, prompt-box size and audit stamps.
 */
using System;

namespace DataLayer.StoredPrompts.Definition
{
	public interface IStoredPrompt
	{
		string RecId { get; set; }

		string PromptName { get; set; }

		string PromptDetails { get; set; }

		string PromptType { get; set; }

		string Association { get; set; }

		bool IsMultiline { get; set; }

		bool IsFixedLength { get; set; }

		short FixedLength { get; set; }

		bool IsCurrency { get; set; }

		short DecimalPrecision { get; set; }

		string DefaultValue { get; set; }

		string DefaultValueExpression { get; set; }

		string ObjectName { get; set; }

		string FieldName { get; set; }

		string DiffFieldName { get; set; }

		string Constraints { get; set; }

		bool RePrompt { get; set; }

		bool OnlyFromList { get; set; }

		bool ReturnDiffField { get; set; }

		/// <summary>
		/// These four audit members are the ones IStoredPromptRequest does not carry.
		/// </summary>
		DateTime LastModDateTime { get; set; }

		DateTime CreatedDateTime { get; set; }

		string CreatedBy { get; set; }

		string LastModBy { get; set; }

		int PromptBoxHeight { get; set; }

		int PromptBoxWidth { get; set; }
	}
}
