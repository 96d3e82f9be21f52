// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.IdentityServerAssembly.
namespace IdentityServer3
{
	public static class IdentityServerAssembly
	{
		public const string Name = "IdentityServer3 stand-in";
	}
}
