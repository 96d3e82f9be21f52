/*
 * Resolves skin settings from the "LoaderConfiguration" section and builds HTML fragments that
 * reference skin stylesheets and loader markup for a page. File paths are built as skin folder,
 * then skin id, then file name, or under a tenants subfolder for tenant overrides. Physical paths
 * are turned back into app-relative URLs before being emitted. Most members read
 * HttpContext.Current, so they need a live request. DefaultSkinID queries branding settings on
 * each access, so each skin file lookup repeats that query.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web;
using DataLayer;
using HEAT.BrandingSettings.Controllers;
using HEAT.BrandingSettings.Enums;
using Newtonsoft.Json;
using SaaS.WebUI.ConfigSections;
using SaaS.WebUI.Context;

namespace SaaS.WebUI
{
  public class AppLoaderConfig
  {
    public static bool EnableSkinSupport => Loader.EnableSkinSupport;
    public static bool EnableTenantSkinSupport => Loader.EnableTenantSkinSupport;
    /// <summary>
    /// Looks up the last hierarchy branding setting for the Core application and the request host,
    /// then reads its JSON Definition. A non-null "uitheme" entry becomes the skin id; otherwise
    /// the result is "light". For example, a definition of {"uitheme":"dark"} yields "dark".
    /// </summary>
    public static string DefaultSkinID
    {
      get
      {
        string skinIDFromConfig = "light";
        
        var sessionContext = new SessionContext(ContextConverter.Convert(HttpContext.Current));
        var httpContext = ContextConverter.Convert(HttpContext.Current);
        var brandingSetting = BrandingSettingsController.GetLastHierarchySetting(ApplicationType.Core, UrlResolver.GetClientRequestUrl(httpContext.Request).Host, BrandingSettingsController.Default, sessionContext);
        if (brandingSetting != null && !string.IsNullOrEmpty(brandingSetting.Definition))
        {
          var currentConfig = JsonConvert.DeserializeObject<Dictionary<string, object>>(brandingSetting.Definition);
          if (currentConfig.ContainsKey("uitheme") && (currentConfig["uitheme"] != null))
          {
            skinIDFromConfig = (string)currentConfig["uitheme"];
            return skinIDFromConfig;
          }
        }
        return skinIDFromConfig ?? "default";
      }
    }
    /// <summary>
    /// Maps the configured skin folder, or "~/skins/" when none is set, to a physical server path.
    /// </summary>
    public static string SkinFolder =>
      HttpContext.Current.Server.MapPath(Loader.SkinFolder ?? "~/skins/");
    public static string StartProfile => Loader.StartProfile ?? "";
    public static string AppTemplate => Loader.AppTemplate ?? "";
    public static string SkinStartProfile => Loader.SkinStartProfile ?? "";
    public static string SkinAppTemplate => Loader.SkinAppTemplate ?? "";
    public static string DefaultRole => Loader.DefaultRole ?? "";
    public static bool OnPremiseView => Loader.OnPremiseView;
    /// <summary>
    /// Re-reads the configuration section on each access and falls back to new default objects when
    /// the section or its element is absent, so the properties above never hit a null Loader.
    /// </summary>
    public static LoaderElement Loader => ((LoaderConfigurationSection)ConfigurationManager.GetSection("LoaderConfiguration") ?? new LoaderConfigurationSection()).Loader ?? new LoaderElement();

    /// <summary>
    /// The tenant folder counts only when both skin switches are on and the folder
    /// SkinFolder\tenants\{tenantId} exists on disk.
    /// </summary>
    public static bool IsTenantSkinExists(string tenantId)
    {
      if (tenantId == null) throw new ArgumentNullException(nameof(tenantId));
      
      return EnableSkinSupport && EnableTenantSkinSupport && 
             Directory.Exists(Path.Combine(SkinFolder, "tenants", tenantId));
    }

    public static string SkinFilePath(string fileName)
    {
      if (fileName == null) throw new ArgumentNullException(nameof(fileName));
      // Uses the branding-derived DefaultSkinID as the middle segment, e.g. with skin "dark" and
      // "style.css" the path ends in skins\dark\style.css.
      return Path.Combine(SkinFolder, DefaultSkinID, fileName);
    }

    public static string SkinCustomizationHandler(string profileId)
    {
      return VirtualPathUtility.ToAbsolute(string.Format("~/css/dynamic/CustomStyleGenerator.ashx?ProfileId={0}", 
                            profileId));
    }

    public static bool SkinFileExists(string fileName)
    {
      if (fileName == null) throw new ArgumentNullException(nameof(fileName));
 
      return File.Exists(SkinFilePath(fileName));
    }

    public static string TenantSkinFilePath(string tenantId, string fileName)
    {
      return Path.Combine(SkinFolder, "tenants", tenantId, fileName);
    }

    public static bool TenantSkinFileExists(string tenantId, string fileName)
    {
      return File.Exists(TenantSkinFilePath(tenantId, fileName));
    }

    public static string SkinFileUrl(string fileName)
    {
      return PathToUrl(SkinFilePath(fileName));
    }

    public static bool TenantSkinFileUrl(string tenantId, string fileName)
    {
      return File.Exists(TenantSkinFilePath(tenantId, fileName));
    }

    /// <summary>
    /// Strips the application's physical root, swaps backslashes for slashes, then resolves "~/".
    /// For example, if the root is C:\site\, then C:\site\skins\dark\style.css becomes
    /// "~/skins/dark/style.css" and then an absolute virtual path.
    /// </summary>
    private static string PathToUrl(string path)
    {
      return VirtualPathUtility.ToAbsolute(path.Replace(HttpContext.Current.Request.ServerVariables["APPL_PHYSICAL_PATH"], "~/").Replace("\\", "/"));
    }

    /// <summary>
    /// Emits link tags in a fixed order: the skin style.css, the profile's numbered files, the
    /// non-Ex fallback files, the dynamic customization handler, and finally the tenant overrides.
    /// Because later stylesheets win ties in CSS, each group can override the groups before it. The
    /// method returns an empty string when skin support is off.
    /// </summary>
    public static string StyleCustomization(string profileId, string tenantId, bool disableCustomization = false)
    {
      if (!EnableSkinSupport) return string.Empty;

      StringBuilder builder = new StringBuilder();

      if (SkinFileExists("style.css"))
      {
        builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", SkinFileUrl("style.css")));
      }

      if (SkinFileExists(string.Format("style-{0}.css", profileId)))
      {
        builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", SkinFileUrl(string.Format("style-{0}.css", profileId))));
      }

      if (SkinFileExists(string.Format("style-{0}_2.css", profileId)))
      {
        builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", SkinFileUrl(string.Format("style-{0}_2.css", profileId))));
      }
      
      if (SkinFileExists(string.Format("style-{0}_3.css", profileId)))
      {
        builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", SkinFileUrl(string.Format("style-{0}_3.css", profileId))));
      }
      
      // profileId must not be null here, since EndsWith is called on it. The text from the last
      // "Ex" onward is removed, so "IncidentEx2" and "IncidentEx" both fall back to "Incident".
      if (profileId.EndsWith("Ex") || profileId.EndsWith("Ex2"))
      {
        // Fallback to non EX profile
        var NonExProfileId = profileId.Remove(profileId.LastIndexOf("Ex", StringComparison.InvariantCulture));
        //add non ex css file path if it is exist.
        if (SkinFileExists(string.Format("style-{0}.css", NonExProfileId)))
        {
          builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", SkinFileUrl(string.Format("style-{0}.css", NonExProfileId))));
        }

        if (SkinFileExists(string.Format("style-{0}_2.css", NonExProfileId)))
        {
          builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", SkinFileUrl(string.Format("style-{0}_2.css", NonExProfileId))));
        }

        if (SkinFileExists(string.Format("style-{0}_3.css", NonExProfileId)))
        {
          builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", SkinFileUrl(string.Format("style-{0}_3.css", NonExProfileId))));
        }
      }

      // The customization handler link is added unless disableCustomization is true, and it gets
      // the profile id as a query parameter.
      if (!disableCustomization)
      {
        builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", SkinCustomizationHandler(profileId)));
      }
      

      // The whitespace check runs before IsTenantSkinExists, which would throw on a null tenant
      // id.
      if (EnableTenantSkinSupport && !string.IsNullOrWhiteSpace(tenantId) && IsTenantSkinExists(tenantId))
      {
        if (TenantSkinFileExists(tenantId, "style.css"))
        {
          builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", PathToUrl(TenantSkinFilePath(tenantId, "style.css"))));
        }

        if (!string.IsNullOrWhiteSpace(profileId) && TenantSkinFileExists(tenantId, string.Format("style-{0}.css", profileId)))
        {
          builder.AppendLine(string.Format("<link rel=\"Stylesheet\" type=\"text/css\" href=\"{0}\" />", PathToUrl(TenantSkinFilePath(tenantId, string.Format("style-{0}.css", profileId)))));
        }
      }

      return builder.ToString();
    }

    /// <summary>
    /// Returns the first loader stylesheet found: the tenant's loader.css, then the skin's, then
    /// the application's own CSS file. Each is inlined inside a style element; if none exists, the
    /// result is empty.
    /// </summary>
    public static string LoaderCss(string tenantId)
    {
      var contextConverter = ContextConverter.Convert(HttpContext.Current);

      if (EnableSkinSupport && EnableTenantSkinSupport && !string.IsNullOrWhiteSpace(tenantId) && TenantSkinFileExists(tenantId, "loader.css"))
      {
        return String.Format("<style type=\"text/css\">\n{0}\n</style>", File.ReadAllText(TenantSkinFilePath(tenantId, "loader.css")));
      }

      if (EnableSkinSupport && SkinFileExists("loader.css"))
      {
        return String.Format("<style type=\"text/css\">\n{0}\n</style>", File.ReadAllText(SkinFilePath("loader.css")));
      }

      if (System.IO.File.Exists(HttpContext.Current.Server.MapPath("~/css/Loader.css")))
      {
        return String.Format("<style type=\"text/css\">\n{0}\n</style>", File.ReadAllText(HttpContext.Current.Server.MapPath("~/css/loader.css")));
      }

      return "";
    }

    /// <summary>
    /// Uses the same tenant, skin, application lookup order as LoaderCss, but returns the raw file
    /// text without wrapping it.
    /// </summary>
    public static string LoaderHtml(string tenantId)
    {      
      if (EnableSkinSupport && EnableTenantSkinSupport && !string.IsNullOrWhiteSpace(tenantId) && TenantSkinFileExists(tenantId, "loader.html"))
      {        
        return File.ReadAllText(TenantSkinFilePath(tenantId, "loader.html"));
      }

      if (EnableSkinSupport && SkinFileExists("loader.html"))
      {        
        return File.ReadAllText(SkinFilePath("loader.html"));
      }

      if (System.IO.File.Exists(HttpContext.Current.Server.MapPath("~/css/loader.html")))
      {
        return File.ReadAllText(HttpContext.Current.Server.MapPath("~/css/loader.html"));
      }

      return "";
    }
  }
}
