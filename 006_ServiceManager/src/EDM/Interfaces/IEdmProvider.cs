/*
 * Contract for building an OData EDM model for a business object within a session.
 */
using DataLayer;
using Microsoft.OData.Edm;

namespace ServiceManager.EDM.Interfaces
{
    public interface IEdmProvider
    {
        IEdmModel GetEdmModelFromSessionContext(string businessObjectName, ISessionContext sessionContext);
    }
}
