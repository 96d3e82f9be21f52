// Stands in for ComponentSpace SAML v2.0 (commercial) (no NuGet package here): ComponentSpace.Saml2.Protocols.SamlMessage.
using System;
using System.Xml;
using ComponentSpace.Saml2.Assertions;

namespace ComponentSpace.Saml2.Protocols
{
	public abstract class SamlMessage
	{
		protected SamlMessage()
		{
			ID = "_" + Guid.NewGuid().ToString("N");
			IssueInstant = DateTime.UtcNow;
		}

		public string ID { get; set; }

		public DateTime IssueInstant { get; set; }

		public string Destination { get; set; }

		public Issuer Issuer { get; set; }

		protected abstract string ElementName { get; }

		public XmlElement ToXml()
		{
			var document = new XmlDocument { PreserveWhitespace = true };
			var root = document.CreateElement(SamlConstants.ProtocolPrefix, ElementName, SamlConstants.ProtocolNamespace);
			root.SetAttribute("xmlns:" + SamlConstants.AssertionPrefix, SamlConstants.AssertionNamespace);
			root.SetAttribute("ID", ID);
			root.SetAttribute("Version", SamlConstants.Version);
			root.SetAttribute("IssueInstant", XmlConvert.ToString(IssueInstant, XmlDateTimeSerializationMode.Utc));
			if (!string.IsNullOrEmpty(Destination))
			{
				root.SetAttribute("Destination", Destination);
			}

			WriteAttributes(root);
			if (Issuer != null)
			{
				root.AppendChild(Issuer.ToXml(document));
			}

			WriteContent(document, root);
			document.AppendChild(root);
			return root;
		}

		protected virtual void WriteAttributes(XmlElement root)
		{
		}

		protected abstract void WriteContent(XmlDocument document, XmlElement root);
	}
}
