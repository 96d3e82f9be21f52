/*
 * Kinds of log detail; the logger extensions choose Exception automatically for entries that have
 * an exception but no details.
 */
namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public enum ClientLogDetailType
    {
        Simple = 0,
        Detailed = 1,
        IncomingFile = 2,
        OutgoingFile = 3,
        Exception = 4
    }
}
