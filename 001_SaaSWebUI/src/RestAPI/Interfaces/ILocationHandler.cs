using System.Threading.Tasks;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface ILocationHandler
    {
        /// <summary>
        /// This method gets country list according to tenant
        /// </summary>
        /// <returns></returns>
        Task<CountryListModel> GetCountryList();

        /// <summary>
        /// This method gets state list according to tenant
        /// </summary>
        /// <returns></returns>
        Task<StateListModel> GetStateList();

        ISessionContext SessionContext { get; set; }
    }
}
