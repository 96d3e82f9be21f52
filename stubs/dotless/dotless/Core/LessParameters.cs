// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.LessParameters.
using System.Collections.Generic;

namespace dotless.Core
{
	public class LessParameters : IParameterSource
	{
		public LessParameters()
		{
			ScriptArguments = new Dictionary<string, string>();
		}

		public IDictionary<string, string> ScriptArguments { get; set; }

		public IDictionary<string, string> GetParameters()
		{
			return ScriptArguments ?? new Dictionary<string, string>();
		}
	}
}
