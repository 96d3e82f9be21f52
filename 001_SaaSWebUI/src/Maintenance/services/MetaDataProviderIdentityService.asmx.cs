/*
 * Web service wrapper whose single method passes an engine value and raw bytes to
 * MetaDataProviderIdentity.Validate and returns that validation result to the caller unchanged.
 */
using System.Web;
using System.Web.Services;
using SaaS.WebUI.Maintenance;

namespace SaaS.WebUI.Maintenance.services
{
    [WebService(Namespace = "http://www.bridera.com/SaaS/Maintenance")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class MetaDataProviderIdentityService : System.Web.Services.WebService
    {

        [WebMethod]
        public MetaDataProviderIdentityValidation Validate(MetaDataProviderEngine engine, byte[] data)
        {
            return MetaDataProviderIdentity.Validate(engine, data);
        }
    }
}
