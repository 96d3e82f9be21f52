/*
 * Shared string constants for role queries: the table names, and column references qualified with
 * the aliases role and desktops, which a query must give those tables for the references to
 * resolve.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    internal static class RoleQueries
    {
        internal static class TableNames
        {
            public const string roles = "Frs_def_role";
            public const string roleDesktop = "Frs_def_role_desktops";
        }

        internal static class QueryColumns
        {
            public const string roleID = "role.RoleID";
            public const string roleDisplayName = "role.DisplayName";
            public const string roleRecId = "role.RecId";
            public const string roleBrandingID = "desktops.BrandingID";
        }
    }
}
