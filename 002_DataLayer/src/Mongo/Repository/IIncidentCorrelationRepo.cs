using DataLayer.CorrelationMapping.Models;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Mongo.Repository
{
    /// <summary>
    /// Insert, update and the delete lookup take an ObjectTransaction.ObjectOp; DeleteDocument
    /// takes op as object.
    /// </summary>
    public interface IIncidentCorrelationRepo
    {
        /// <summary>
        /// Creates a new document from ObjectTransaction and inserts it in the incidents collection.
        /// </summary>
        /// <param name="op"></param>
        /// <param name="sessionContext"></param>
        void CreateAndInsertDocument(ObjectTransaction.ObjectOp op, ISessionContext sessionContext);

        /// <summary>
        /// Creates a new document from ObjectTransaction and updates it in the incidents collection.
        /// </summary>
        /// <param name="op"></param>
        /// <param name="sessionContext"></param>
        void CreateAndUpdateDocument(ObjectTransaction.ObjectOp op, ISessionContext sessionContext);

        /// <summary>
        /// To get a document from MongoDB to a .NET Dictionary from ObjectTransaction (incidents)
        /// </summary>
        Dictionary<string, object> GetDocumentToBeDeleted(ObjectTransaction.ObjectOp op, ISessionContext sessionContext);

        /// <summary>
        /// Deletes a document from MongoDB
        /// </summary>
        /// <param name="op"></param>
        /// <param name="documentIdsToBeDeleted"></param>
        /// <param name="sessionContext"></param>
        void DeleteDocument(object op, Dictionary<string, object> documentIdsToBeDeleted, ISessionContext sessionContext);
    }
}
