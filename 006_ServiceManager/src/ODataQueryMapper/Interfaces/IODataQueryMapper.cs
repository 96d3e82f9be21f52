/*
 * Contract that turns parsed OData query options into an ObjectQueryDefinition.
 */
using Microsoft.AspNet.OData.Query;
using SaaS.WebUI.MetaObject;

namespace ServiceManager.ODataQueryMapper.Interfaces
{
    public interface IODataQueryMapper
    {
        ObjectQueryDefinition MapODataQuery(ODataQueryOptions queryOptions);
    }
}
