/*
 * Turns the items collected in an SAPUpdatePackage into object transaction operations. Add items
 * become inserts and Update items become updates. Link items become links and are queued after
 * every insert and update. Errors come back through the out parameter, never as an exception from
 * this method.
 */
using DataLayer;
using SaaS.SAPShared;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public static class SAPUpdatePackageExtension
    {
        public static void ApplyContent(this SAPUpdatePackage package, ObjectTransaction objectTransaction, out SaveResponseErrors errors)
        {
            // Errors is always a fresh collection. With a null transaction it is returned empty
            // and nothing is applied.
            errors = new SaveResponseErrors();
            if(objectTransaction == null)
                return;

            foreach (var item in package.GetUpdateItems())
            {
                // Items with any op other than Add or Update are skipped.
                switch (item.Op)
                {
                    case SAPOp.Add:
                        objectTransaction.AddInsert(true, item.TableRef, item.Id, item.Values, errors);
                        break;
                    case SAPOp.Update:
                        objectTransaction.AddUpdate(item.TableRef, item.Id, item.Values, errors);
                        break;
                }          
            }
            
            foreach (var item in package.GetAddLinkItems())
            {
                // The link takes an empty string as its last argument for every item.
                objectTransaction.AddLink(true, item.TableRef, item.Id, item.ParentTableRef, item.ParentId, string.Empty);
            }
        }
    }
}
