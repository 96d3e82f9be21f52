// Stands in for ComponentSpace SAML v2.0 (commercial) (no NuGet package here): ComponentSpace.Saml2.Assertions.NameID.
using System.Xml;

namespace ComponentSpace.Saml2.Assertions
{
	public class NameID
	{
		public NameID()
		{
		}

		public NameID(string name)
		{
			Name = name;
		}

		public string Name { get; set; }

		public string Format { get; set; }

		public XmlElement ToXml(XmlDocument document)
		{
			var element = document.CreateElement(SamlConstants.AssertionPrefix, "NameID", SamlConstants.AssertionNamespace);
			if (!string.IsNullOrEmpty(Format))
			{
				element.SetAttribute("Format", Format);
			}

			element.InnerText = Name ?? string.Empty;
			return element;
		}
	}
}
