/*
 * Process-wide access point to the license controller, plus helpers that read feature metadata
 * from LicensedFeaturesEnum attributes. Start creates a LicenseServerController once, and Stop
 * disposes and clears it, both under one lock; Reset and the redirect check read Controller
 * without that lock. RedirectToAdminIfNotLicensed sends unlicensed .aspx requests outside
 * ~/AdminUI/ to the admin area and treats a missing controller as unlicensed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using LicenseServerCommon.DTO;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.Licensing
{
    public static class License
    {
        private const string AdminPath = "~/AdminUI/";
        private static readonly object SyncRoot = new object();

        public static ILicenseController Controller { get; private set; }

        public static void Start()
        {
            lock (SyncRoot)
            {
                // Repeated Start calls keep the existing controller.
                if (Controller == null)
                {
                    Controller = new LicenseServerController();
                }
            }
        }

        public static void Stop()
        {
            lock (SyncRoot)
            {
                (Controller as IDisposable)?.Dispose();
                Controller = null;
            }
        }

        public static void Reset()
        {
            Controller?.Reset();
        }

        public static void RedirectToAdminIfNotLicensed()
        {
            var context = HttpContext.Current;
            if (context == null || (Controller != null && Controller.IsLicensed))
            {
                return;
            }

            var path = context.Request.AppRelativeCurrentExecutionFilePath ?? string.Empty;
            // Only .aspx pages are redirected and admin pages never are, so the admin area stays
            // reachable and cannot loop.
            if (!path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase) || path.StartsWith(AdminPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Passing false does not end the response; CompleteRequest then skips the remaining
            // pipeline steps without a thread abort.
            context.Response.Redirect(AdminPath, false);
            context.ApplicationInstance.CompleteRequest();
        }

        public static string GetFeatureName(LicensedFeaturesEnum feature)
        {
            var attribute = GetAttribute<FeatureNameAttribute>(feature);
            // Falls back to the enum member's name when it has no FeatureName attribute.
            return attribute != null ? attribute.FeatureName : feature.ToString();
        }

        public static IEnumerable<string> GetControlledObjects(LicensedFeaturesEnum feature)
        {
            return GetAttribute<ControlledObjectsAttribute>(feature)?.ControlledObjects ?? Enumerable.Empty<string>();
        }

        public static IEnumerable<string> GetControlledLayouts(LicensedFeaturesEnum feature)
        {
            return GetAttribute<ControlledLayoutsAttribute>(feature)?.ControlledLayouts ?? Enumerable.Empty<string>();
        }

        private static T GetAttribute<T>(LicensedFeaturesEnum feature) where T : Attribute
        {
            // An undefined numeric value matches no field, so the result is null.
            var field = typeof(LicensedFeaturesEnum).GetField(feature.ToString(), BindingFlags.Public | BindingFlags.Static);
            return field?.GetCustomAttribute<T>();
        }
    }
}
