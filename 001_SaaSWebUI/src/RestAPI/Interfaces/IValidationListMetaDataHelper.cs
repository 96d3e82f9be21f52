using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IValidationListMetaDataHelper
    {
        /// <summary>
        /// This method returns name and field refs of a validation list name
        /// </summary>
        /// <param name="name">name of the validation list</param>
        /// <param name="sessionContext">session context</param>
        /// <returns>ValidationList JSON String</returns>
        List<ValidationListModel> GetValidationList(string name, ISessionContext sessionContext);

        /// <summary>
        /// This method returns name, field ref and the business object of all validation list 
        /// </summary>
        /// <param name="sessionContext">session context</param>
        /// <returns>ValidationList JSON String</returns>
        List<ValidationBriefList> GetAllValidationList(ISessionContext sessionContext);
    }
}
