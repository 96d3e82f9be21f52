/*
 * Describes one transformation method: the name matched in expressions, a display label and its
 * parameter names.
 */
using System;

namespace BrideRa.Integration.Adapter.Configuration
{
	[Serializable]
	public class DisplayTransformMethodDef
	{
		public string Name { get; set; }

		public string DisplayName { get; set; }

		public string[] Parameters { get; set; }
	}
}
