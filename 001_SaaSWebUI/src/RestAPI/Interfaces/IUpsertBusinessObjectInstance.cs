using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI.RestAPI.Interfaces
{
    public interface IUpsertBusinessObjectInstance
    {
        /// <summary>
        /// This method will service the upsertbusinessobject call and finds the object based on table designer
        /// </summary>
        /// <param name="tableDesignerName">the table designer name. (eg: proa for incident,HEAT_BULK_EXTSYSTEM for standardized metadate)</param>
        /// <param name="model">Provides BulkDataModel information and BulkDataMetaData field names and value for saving data.</param>
        /// <returns>ExternalIdUpInfo</returns>
        UpsertResponseModel UpsertBusinessObject(string tableDesignerName, UpsertRequestModel model);
    }
}
