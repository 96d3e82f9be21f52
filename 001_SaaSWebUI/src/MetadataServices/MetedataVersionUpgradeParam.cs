/*
 * Carries metadata XML, a database revision number and a session context together.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public class MetedataVersionUpgradeParam
    {
        public XElement Xml;
        public int DbRevision;
        public DataLayer.ISessionContext SessionContext;
    }
}
