// Stands in for ComponentSpace SAML v2.0 (commercial) (no NuGet package here): ComponentSpace.Saml2.Protocols.SessionIndex.
namespace ComponentSpace.Saml2.Protocols
{
	public class SessionIndex
	{
		public SessionIndex(string index)
		{
			Index = index;
		}

		public string Index { get; set; }
	}
}
