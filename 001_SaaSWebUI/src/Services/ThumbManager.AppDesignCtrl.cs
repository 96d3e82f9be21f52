/*
 * A designer helper nested in ThumbManager and bound to one session context.
 * GetBriefBusinessObjects forwards to the admin controller's static method of the same name.
 * DesignerSelectComposite returns the forms, grids or non-mobile layouts of one table from
 * read-only metadata, keeping only items of the requested type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.AdminUI.Controllers;

namespace SaaS.WebUI.Services
{
    public partial class ThumbManager
    {
        public class AppDesignCtrl
        {
            private readonly ISessionContext context;

            public AppDesignCtrl(ISessionContext context)
            {
                this.context = context;
            }

            public bool RunInPersonaMode { get; set; }

            public static IEnumerable<BriefBusinessObject> GetBriefBusinessObjects(ISessionContext context)
            {
                // The global:: prefix is needed because inside this class the bare name
                // AppDesignCtrl means this nested class itself.
                return global::SaaS.WebUI.AdminUI.Controllers.AppDesignCtrl.GetBriefBusinessObjects(context);
            }

            public IEnumerable<IWorkspaceMetaData> DesignerSelectComposite(string kind, string tableRef)
            {
                return DesignerSelectComposite<IWorkspaceMetaData>(kind, tableRef);
            }

            /// <summary>
            /// The kind must match exactly and is case-sensitive; any other value throws
            /// ArgumentException. TableRef is compared with ordinal, case-sensitive equality. The
            /// Where filter runs only when the result is enumerated, and items that are not a T are
            /// dropped silently by OfType.
            /// </summary>
            public IEnumerable<T> DesignerSelectComposite<T>(string kind, string tableRef)
            {
                IEnumerable<object> items;
                switch (kind)
                {
                    case "Forms":
                        items = Meta.Readonly.GetAll<IFormMetaData>(context).Where(f => f.TableRef == tableRef);
                        break;
                    case "Grids":
                        items = Meta.Readonly.GetAll<IGridMetaData>(context).Where(g => g.TableRef == tableRef);
                        break;
                    case "Layouts":
                        items = Meta.Readonly.GetAll<ILayoutMetaData>(context).Where(l => l.TableRef == tableRef && l.IsMobile == false);
                        break;
                    default:
                        throw new ArgumentException("Unknown designer object kind: " + kind, "kind");
                }
                return items.OfType<T>();
            }
        }
    }
}
