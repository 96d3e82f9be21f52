/*
 * The values take implicit numbers in declaration order, from AppRequests 0 to LoginWasSuccessful
 * 18. Inserting a member mid-list renumbers every member after it.
 */
namespace ServiceManager.Logging
{
    public enum TenantCounterObject
    {
        AppRequests,
        APIRequests,
        APIGetRequests,
        APIPostRequests,
        APIDeleteRequests,
        OdataApiRequest,
        OdataCreateMethod,
        OdataUpdateMethod,
        OdataDeleteMethod,
        DB_CONNECTIONS,
        TABLEINSERT,
        TABLEUPDATE,
        TABLEDELETE,
        TABLESELECT,
        COMMANDGENERICEXECUTE,
        GridDataHandler2,
        Workspaces,
        Forms,
        LoginWasSuccessful
    }
}
