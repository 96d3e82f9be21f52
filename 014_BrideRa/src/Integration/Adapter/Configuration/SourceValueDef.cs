/*
 * Value holds the expression that Evaluate turns into a field's value.
 */
using System;

namespace BrideRa.Integration.Adapter.Configuration
{
	[Serializable]
	public class SourceValueDef
	{
		public string Value { get; set; }

		public string SourceFileName { get; set; }
	}
}
