// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.IParameterSource.
using System.Collections.Generic;

namespace dotless.Core
{
	public interface IParameterSource
	{
		IDictionary<string, string> GetParameters();
	}
}
