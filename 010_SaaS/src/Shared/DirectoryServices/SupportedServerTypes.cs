/*
 * Lists the two directory server kinds, Active Directory and OpenLDAP.
 */
namespace SaaS.Shared.DirectoryServices
{
    public enum SupportedServerTypes
    {
        ActiveDirectory,
        OpenLDAP
    }
}
