// Stands in for ComponentSpace SAML v2.0 (commercial) (no NuGet package here): ComponentSpace.Saml2.Assertions.Issuer.
using System.Xml;

namespace ComponentSpace.Saml2.Assertions
{
	public class Issuer
	{
		public Issuer()
		{
		}

		public Issuer(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		public XmlElement ToXml(XmlDocument document)
		{
			var element = document.CreateElement(SamlConstants.AssertionPrefix, "Issuer", SamlConstants.AssertionNamespace);
			element.InnerText = Name ?? string.Empty;
			return element;
		}
	}
}
