// Stands in for IdentityServer3 (no NuGet package here): namespaces that the program imports without using a type of them.
namespace IdentityServer3.Core.Configuration.Hosting { }
namespace IdentityServer3.Core.Events { }
