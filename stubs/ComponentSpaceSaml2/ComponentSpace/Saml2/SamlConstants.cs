// Stands in for ComponentSpace SAML v2.0 (commercial) (no NuGet package here): ComponentSpace.Saml2.SamlConstants.
namespace ComponentSpace.Saml2
{
	public static class SamlConstants
	{
		public const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";

		public const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";

		public const string ProtocolPrefix = "samlp";

		public const string AssertionPrefix = "saml";

		public const string Version = "2.0";
	}
}
