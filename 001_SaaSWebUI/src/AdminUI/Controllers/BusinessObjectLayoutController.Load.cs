/*
 * Lists layouts for either mobile or desktop as BusinessObjectLayout summaries, sorted by name
 * ignoring case. An empty tableRef takes the layouts of every table. Layouts whose table the
 * module filter reports as disabled for the session are left out. LoadLayoutsList builds its
 * richer list from this result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Modularization;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
    static partial class BusinessObjectLayoutController
    {
        public static IEnumerable<BusinessObjectLayout> LoadLayouts(string tableRef, bool isMobile, ISessionContext session)
        {
            return Meta.Readonly.GetAll<ILayoutMetaData>(session)
                .Where(l => l.IsMobile == isMobile
                    && (string.IsNullOrEmpty(tableRef) || string.Equals(l.TableRef, tableRef, StringComparison.OrdinalIgnoreCase))
                    && !ModuleMetaDataFilter.Instance.IsDisabledObject(l.TableRef, session))
                .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                .Select(l => new BusinessObjectLayout
                {
                    Name = l.Name,
                    TableRef = l.TableRef,
                    DefaultViewName = l.DefaultViewName,
                    ModifiedBy = l.ModifiedBy,
                    lastModDateTime = l.LastModified,
                    IsFrsOwned = l.IsBradalinOwned
                })
                .ToList();
        }
    }
}
