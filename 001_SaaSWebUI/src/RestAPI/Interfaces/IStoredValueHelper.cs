using DataLayer.StoredValues.Definition;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IStoredValueHelper
    {
        /// <summary>
        /// Get Stored Value by its identifier
        /// </summary>
        /// <param name="Id">StoredValue identifier</param>
        /// <returns>Stored Values Bo </returns>
        StoredValue GetStoredValueByRecId(string Id);

        /// <summary>
        /// This function saves a stored value bo
        /// </summary>
        /// <param name="storedValueRequestModel"></param>
        /// <returns></returns>
        string SaveStoredValue(StoredValueRequestModel storedValueRequestModel);

        /// <summary>
        /// This function is used to set user specific stored values
        /// </summary>
        /// <param name="Id">Stored Value RecId</param>
        /// <param name="value">Stored Value Value</param>
        void SetUserSpecificStoredValue(string Id, string value);

        /// <summary>
        /// This method is used to get stored value for resolution
        /// First, try to get the value from User Specific Values
        /// Then get from Declared Values
        /// </summary>
        /// <param name="Id">Stored Value recid</param>
        /// <returns></returns>
        StoredValue TryGetUserSpecificValue(string Id);
    }
}
