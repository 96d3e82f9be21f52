/*
 * Web service whose two methods forward directly to the static MetaDataUpgrade: Start returns
 * nothing and GetReport returns a MetaDataUpgradeReport, so any outcome must be fetched by a later
 * call.
 */
using System.Web;
using System.Web.Services;
using SaaS.WebUI.Maintenance;

namespace SaaS.WebUI.Maintenance.services
{
    [WebService(Namespace = "http://www.bridera.com/SaaS/Maintenance")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class MetaDataUpgradeService : System.Web.Services.WebService
    {
        [WebMethod]
        public void Start()
        {
            MetaDataUpgrade.Start();
        }

        [WebMethod]
        public MetaDataUpgradeReport GetReport()
        {
            return MetaDataUpgrade.GetReport();
        }
    }
}
