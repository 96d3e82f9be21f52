/*
 * Looks up a business object's read-only table metadata and throws a UserInterfaceException naming
 * tableRef when none exists, so callers never receive null.
 */
using System;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
   public partial class FormService
   {
      private static ITableMetaData GetTableMeta(string tableRef, ISessionContext sessionContext)
      {
         var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
         if (tableMeta == null)
            throw new Exceptions.UserInterfaceException(S._E("Business object '{0}' was not found.", tableRef));
         return tableMeta;
      }
   }
}
