/*
 * Lists the forms defined for one business object, sorted by name. Each FormDetail holds the
 * form's name, table and last-modified time, read from the session's brief form metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class FormMetaDataHelper
    {
        public List<FormDetail> GetFormDetails(string name, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(name) || sessionContext == null)
            {
                // Missing input yields null, not an empty list, just as a failure does below.
                return null;
            }
            try
            {
                string tableRef = GetValidBusinessobjectName(name);
                // The table comparison ignores case, so the normalized name matches whatever
                // casing the metadata uses.
                return Meta.Readonly.GetAllBrief<IFormMetaDataBreif>(sessionContext)
                    .Where(f => string.Equals(f.TableRef, tableRef, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.Name)
                    .Select(f => new FormDetail { Name = f.Name, BusinessObject = f.TableRef, LastModified = f.LastModified })
                    .ToList();
            }
            catch (Exception err)
            {
                // The error is logged with the object name and then swallowed, so callers see only
                // null.
                _logger.LogError("APP-ODA-05402", ServiceManager.Logging.SubSystemID.ODATA, new LoggingContext(sessionContext.ApplicationID()), err, "Unable to fetch forms for business object " + name);
                return null;
            }
        }
    }
}
