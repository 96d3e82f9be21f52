/*
 * Contract for keeping a document store in step with saved data items. DeleteDocument takes the
 * dictionary that GetDocumentToBeDeleted returns, so it is called after that method.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.Services.Repository
{
    public interface IIncidentMongoRepos
    {
        void CreateAndAddDocument(SaveDataItem saveDataItem, ISessionContext sessionContext);

        void CreateAndUpdateDocument(SaveDataItem saveDataItem, ISessionContext sessionContext);

        Dictionary<string, object> GetDocumentToBeDeleted(SaveDataItem saveDataItem, ISessionContext sessionContext);

        void DeleteDocument(SaveDataItem saveDataItem, Dictionary<string, object> documentToBeDeleted, ISessionContext sessionContext);
    }
}
