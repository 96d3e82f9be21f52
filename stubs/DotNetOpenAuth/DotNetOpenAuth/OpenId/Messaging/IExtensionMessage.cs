// Stands in for DotNetOpenAuth (OpenID 2.0 relying party) (no NuGet package here): DotNetOpenAuth.OpenId.Messaging.IExtensionMessage.
namespace DotNetOpenAuth.OpenId.Messaging
{
	public interface IExtensionMessage
	{
	}
}
