// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.ITokenMetadata.
using System.Collections.Generic;

namespace IdentityServer3.Core.Models
{
	public interface ITokenMetadata
	{
		string SubjectId { get; }

		string ClientId { get; }

		IEnumerable<string> Scopes { get; }
	}
}
