/*
 * Handles design-time operations on materialized view parts, given by view and part names. It
 * loads view metadata and part metadata, then saves, renames or deletes parts, and passes build,
 * destroy, activate, deactivate and synchronize requests to MaterializedViewsController. Build and
 * synchronize run against a tenant context resolved from the part's TenantUrl. Save, delete and
 * destroy accept an optional outer connection, so the caller can run them on its own connection.
 */
using DataLayer;
using DataLayer.MaterializedViews;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
    using DataLayer;
    using DataLayer.MaterializedViews;
    using DataLayer.MetaDataWritable;
    using MetaDataDefinition;
    using MetaDataDefinition.Revisions.R1;
    using SaaS.WebUI.AdminUI.Models;
    using SaaS.WebUI.AdminUI.UXBuilder;
    using SaaS.WebUI.Exceptions;
    using SaaS.WebUI.Models;
    using SaaS.WebUI.XsdGeneration;

    public static class MaterializedViewDesignController
    {
        /// <summary>
        /// Returns an anonymous object for the designer. With no part name, a blank part bound to
        /// viewRef is returned, and the sync data is null.
        /// </summary>
        public static object GetViewPartDesignData(ISessionContext context, string viewRef, string viewPartName)
        {
            ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(viewRef, context);
            ViewPartMetaData viewPart = !string.IsNullOrEmpty(viewPartName)
                ? Meta.Readonly.Get<ViewPartMetaData>(viewPartName, context)
                : new ViewPartMetaData { ViewRef = viewRef };
            return new
            {
                allFields = JsonObject.ObjectToJson(tableMetaData.Fields),
                viewPart,
                viewPartSyncData = string.IsNullOrEmpty(viewPartName)
                    ? null 
                    : MaterializedViewsController.GetSyncData(context, viewPartName) 
            };
        }

        public static object SaveViewPart(ISessionContext context, string viewRef, string originalName,
            ViewPartMetaData viewPartMetaData, IConnection outerConnection = null)
        {
            // The transaction id is stored in the session context only when the context supports
            // ISessionContextEx. Other contexts skip this step.
            var ctx = context as ISessionContextEx;
            if (ctx != null)
            {
                ChangeLogger.SetTxIdInSessionContext(ctx);
            }

            // Chooses between three cases. If the name is unchanged, the part is updated in place.
            // If the part was renamed, for example from "P1" to "P2", P1 is deleted and P2 is
            // inserted. If there is no original name, it is a plain insert.
            if (!string.IsNullOrEmpty(originalName) && viewPartMetaData.Name == originalName)
            {
                return new { viewPart = Meta.Writable.Update(viewPartMetaData, context, outerConnection) };
            }

            if (!string.IsNullOrEmpty(originalName))
            {
                // A rename destroys the old part's built data and deletes its metadata before the
                // new part is inserted.
                DeleteViewPart(context,viewRef, originalName, outerConnection);
            }
            
            return new { viewPart = Meta.Writable.Insert(viewPartMetaData, context, outerConnection) };
        }

        public static void DeleteViewPart(ISessionContext ctx, string viewRef, string viewName, IConnection outerConnection = null)
        {
            // The destroy step runs first because it reads the part's metadata by name. Once the
            // metadata has been deleted, that lookup could not find it.
            DestroyViewPart(ctx, viewRef, viewName, outerConnection);
            Meta.Writable.Delete<ViewPartMetaData>(viewName, ctx, outerConnection);
        }

        public static void BuildViewPart(ISessionContext context, string viewRef, string viewPartName)
        {
            ITableMetaData viewMetaData = Meta.Readonly.Get<ITableMetaData>(viewRef, context);
            ViewPartMetaData viewPart = Meta.Readonly.Get<ViewPartMetaData>(viewPartName, context);
            // The build runs with both the caller's context and the tenant context resolved from
            // the part's TenantUrl.
            ISessionContext tenantContext = MultiTenantApi.GetTenantContext(context, viewPart.TenantUrl);
            MaterializedViewsController.BuildViewPart(context, tenantContext, viewMetaData, viewPart);
        }
        
        public static void DestroyViewPart(ISessionContext context, string viewRef, string viewPartName, IConnection outerConnection = null)
        {
            // Both metadata reads use outerConnection, so a delete called from SaveViewPart works
            // on the caller's connection.
            ITableMetaData viewMetaData = Meta.Readonly.Get<ITableMetaData>(viewRef, context, outerConnection);
            ViewPartMetaData viewPart = Meta.Readonly.Get<ViewPartMetaData>(viewPartName, context, outerConnection);
            MaterializedViewsController.DestroyViewPart(context, viewMetaData, viewPart, outerConnection);
        }
        public static void ActivateViewPart(ISessionContext context, string viewRef, string viewPartName)
        {
            ITableMetaData viewMetaData = Meta.Readonly.Get<ITableMetaData>(viewRef, context);
            ViewPartMetaData viewPart = Meta.Readonly.Get<ViewPartMetaData>(viewPartName, context);
            MaterializedViewsController.ActivateViewPart(context, viewMetaData, viewPart);
        }
        
        public static void DeactivateViewPart(ISessionContext context, string viewRef, string viewPartName)
        {
            ITableMetaData viewMetaData = Meta.Readonly.Get<ITableMetaData>(viewRef, context);
            ViewPartMetaData viewPart = Meta.Readonly.Get<ViewPartMetaData>(viewPartName, context);
            MaterializedViewsController.DeactivateViewPart(context, viewMetaData, viewPart);
        }

        /// <summary>
        /// Returns a localized message when the view or the part is missing, and returns an empty
        /// string after the sync has started.
        /// </summary>
        public static string SynchronizeViewPart(ISessionContext context, string viewRef, string viewPartName)
        {
            ITableMetaData viewMetaData = Meta.Readonly.Get<ITableMetaData>(viewRef, context);
            if (viewMetaData == null)
            {
                return S._S("Materialized View is absent");
            }
            ViewPartMetaData viewPart = Meta.Readonly.Get<ViewPartMetaData>(viewPartName, context);
            if (viewPart == null)
            {
                return S._S("View Part named {0} is absent", viewPartName);
            }
            // Only reached after both metadata lookups succeed. The sync then uses the tenant
            // given by the part's TenantUrl.
            ISessionContext tenantContext = MultiTenantApi.GetTenantContext(context, viewPart.TenantUrl);
            MaterializedViewsController.SynchronizeViewPart(context, tenantContext, viewMetaData, viewPart);
            return string.Empty;
        }
    }
}
