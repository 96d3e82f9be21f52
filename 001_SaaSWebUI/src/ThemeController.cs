/*
 * Resolves a theme for the session's current role by reading the role's window options and then
 * the branding options they reference. A missing role yields null, and any exception from the
 * lookups is also turned into null, so callers must handle null in both cases.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.DataLayer.Contract;

namespace SaaS.WebUI
{
    public class ThemeSpecifictation
    {
    }

    public class ThemeController
    {
        public static ThemeSpecifictation GetTheme(SessionContext context)
        {
            try
            {
                var currentrole = context.CurrentRole();
                ThemeSpecifictation theme = null;
                if (!string.IsNullOrEmpty(currentrole))
                {
                    var roleoptions = DataLayer.Meta.Readonly.Get<IRoleWindowOptions>(currentrole, context);

                    var brandingoptions = DataLayer.Meta.Readonly.Get<IBrandingOptions>(roleoptions.BrandingID, context);
                    theme = new ThemeSpecifictation();
                }
                return theme;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
