// Stands in for ComponentSpace SAML v2.0 (commercial) (no NuGet package here): ComponentSpace.Saml2.Protocols.LogoutRequest.
using System.Collections.Generic;
using System.Xml;
using ComponentSpace.Saml2.Assertions;

namespace ComponentSpace.Saml2.Protocols
{
	public class LogoutRequest : SamlMessage
	{
		public LogoutRequest()
		{
			SessionIndexes = new List<SessionIndex>();
		}

		public NameID NameID { get; set; }

		public IList<SessionIndex> SessionIndexes { get; private set; }

		protected override string ElementName
		{
			get { return "LogoutRequest"; }
		}

		protected override void WriteContent(XmlDocument document, XmlElement root)
		{
			if (NameID != null)
			{
				root.AppendChild(NameID.ToXml(document));
			}

			foreach (var sessionIndex in SessionIndexes)
			{
				var element = document.CreateElement(SamlConstants.ProtocolPrefix, "SessionIndex", SamlConstants.ProtocolNamespace);
				element.InnerText = sessionIndex.Index ?? string.Empty;
				root.AppendChild(element);
			}
		}
	}
}
