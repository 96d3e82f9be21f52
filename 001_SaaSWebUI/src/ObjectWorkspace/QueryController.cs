/*
 * Reads every record of a validation list's table and returns one [display value, stored value]
 * pair per record, in the order the query yields them. The field refs come from the list
 * definition loaded for the session.
 */
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json;
using ServiceManager.AppServer.Contract;
using ServiceManager.Shared;
using ServiceManager.Shared.Serialization;
using System.Web.SessionState;
using AppServer.Common;

namespace SaaS.WebUI.ObjectWorkspace
{
    public partial class QueryController
    {
        public static List<string[]> QueryValidationList(string validationListId, ISessionContext context)
        {
            List<string[]> listItems = new List<string[]>();
            ObjectQuery query = new ObjectQuery(context);
            // The query is bound to this connection and fully enumerated inside the using block,
            // so all rows are read before the connection is disposed.
            using (IConnection connection = new Connection(context))
            {
                MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition list = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition>(validationListId, context, null);
                query.Connection = connection;
                ObjectTable table = query.AddTable(list.TableRef);
                ObjectField displayField = query.AddField(table.TableKey, list.DisplayValue.FieldRef, null);
                ObjectField storeField = query.AddField(table.TableKey, list.StoreValue.FieldRef, null);
                foreach (Record r in query)
                {
                    string displayVal = r.of[displayField].GetString();
                    string storeVal = r.of[storeField].GetString();
                    // The display value comes first and the stored value second.
                    listItems.Add(new string[] { displayVal, storeVal });
                }
            }
            return listItems;
        }               
    }
}
