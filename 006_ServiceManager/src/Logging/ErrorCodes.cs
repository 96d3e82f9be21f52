/*
 * Codes whose member names LogAccess writes into the entry's code bracket.
 */
namespace ServiceManager.Logging
{
    public enum ErrorCodes
    {
        APPSRV,
        DallelixExtConfigError
    }
}
