using SaaS.WebUI.RestAPI.Model;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IDraftUnifiedBusinessObjectHelper
    {
        /// <summary>
        /// Form multiple business object and return the primary business recid.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<string> FormMultipleBusinessObject(BusinessObjectRequest request);
    }
}
