/*
 * Static class PrivilegeHelper in the DataLayer.Helpers namespace, declaring no members.
 */
namespace DataLayer.Helpers
{
    public static class PrivilegeHelper
    {
    }
}
