/*
 * Supplies dropdown option lists for vendors, user owners, agreements, organizational units and
 * currency codes. Each method builds an ObjectQuery on one table, adds a text field and RecId, and
 * sorts by the text field. It then opens a Connection, reads the rows while enumerating the query,
 * and returns them as two-element string arrays of [value, text]. Each method works on its own and
 * shares no state with the others.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Data;
using ServiceManager.ScriptBuilder.DataQuery;
using DataLayer.Extensions;
using DataLayer;
using MetaDataDefinition;

namespace SaaS.WebUI.src
{
    public class LicenseManagerController
    {
        /// <summary>
        /// Returns [RecId, DisplayName] pairs sorted by DisplayName.
        /// </summary>
        public static List<string[]> GetInvoiceVendors(ISessionContext context)
        {
            // get vendors drop down values
            ObjectQuery oDQ = new ObjectQuery(context);
            ObjectTable org = oDQ.AddTable("Profile#Vendor");
            oDQ.AddField(org.TableKey, "DisplayName");
            oDQ.AddField(org.TableKey, "RecId");
            oDQ.AddOrderBy(r => r.of[org.TableKey, "DisplayName"]);
            List<string[]> oDList = new List<string[]>();
            // The query is run by the foreach, so the connection must be attached first. It is
            // disposed only after every row has been copied into the list.
            using (var connection = new Connection(context))
            {
                oDQ.Connection = connection;
                foreach (Record orgR in oDQ)
                {
                    // The RecId comes first as the option value, followed by the displayed text.
                    oDList.Add(new[] { orgR.of[org, "RecId"].GetValue().ToString(), orgR.of[org, "DisplayName"].GetValue().ToString() });
                }
            }
            return oDList;
        }
        public static List<string[]> GetUserOwners(ISessionContext context)
        {
            // get user drop down values
            ObjectQuery oDQ = new ObjectQuery(context);
            // The user table is not a fixed name here; it comes from IdentityStore's
            // CurrentUserTableRef for this context.
            ObjectTable user = oDQ.AddTable(new IdentityStore(context).CurrentUserTableRef);
            oDQ.AddField(user.TableKey, "DisplayName");
            oDQ.AddField(user.TableKey, "RecId");
            oDQ.AddOrderBy(r => r.of[user.TableKey, "DisplayName"]);
            List<string[]> oDList = new List<string[]>();
            using (var connection = new Connection(context))
            {
                oDQ.Connection = connection;
                foreach (Record userR in oDQ)
                {
                    oDList.Add(new[] { userR.of[user, "RecId"].GetValue().ToString(), userR.of[user, "DisplayName"].GetValue().ToString() });
                }
            }
            return oDList;
        }
        /// <summary>
        /// Returns [RecId, Description] pairs, sorted by Description.
        /// </summary>
        public static List<string[]> GetAgreements(ISessionContext context)
        {
            // get agreement drop down values
            ObjectQuery oDQ = new ObjectQuery(context);
            ObjectTable org = oDQ.AddTable("BRADALIN_LM_Agreement#");
            oDQ.AddField(org.TableKey, "Description");
            oDQ.AddField(org.TableKey, "RecId");
            oDQ.AddOrderBy(r => r.of[org.TableKey, "Description"]);
            List<string[]> oDList = new List<string[]>();
            using (var connection = new Connection(context))
            {
                oDQ.Connection = connection;
                foreach (Record orgR in oDQ)
                {
                    oDList.Add(new[] { orgR.of[org, "RecId"].GetValue().ToString(), orgR.of[org, "Description"].GetValue().ToString() });
                }
            }
            return oDList;
        }
        /// <summary>
        /// Returns [RecId, Name] pairs, sorted by Name.
        /// </summary>
        public static List<string[]> GetOrgUnits(ISessionContext context)
        {
            // get organizational unit drop down values
            ObjectQuery oDQ = new ObjectQuery(context);
            ObjectTable org = oDQ.AddTable("OrganizationalUnit#");
            oDQ.AddField(org.TableKey, "Name");
            oDQ.AddField(org.TableKey, "RecId");
            oDQ.AddOrderBy(r => r.of[org.TableKey, "Name"]);
            List<string[]> oDList = new List<string[]>();
            using (var connection = new Connection(context))
            {
                oDQ.Connection = connection;
                foreach (Record orgR in oDQ)
                {
                    oDList.Add(new[] { orgR.of[org, "RecId"].GetValue().ToString(), orgR.of[org, "Name"].GetValue().ToString() });
                }
            }
            return oDList;
        }
        /// <summary>
        /// Only Code is queried, so there is no RecId in the result.
        /// </summary>
        public static List<string[]> GetCurrencies(ISessionContext context)
        {
            ObjectQuery oDQ = new ObjectQuery(context);
            ObjectTable curr = oDQ.AddTable("CurrencyCode#");
            oDQ.AddField(curr.TableKey, "Code");
            oDQ.AddOrderBy(r => r.of[curr.TableKey, "Code"]);
            List<string[]> currList = new List<string[]>();
            using (var connection = new Connection(context))
            {
                oDQ.Connection = connection;
                foreach (Record currR in oDQ)
                {
                    // Code is used as both value and text to keep the two-element shape; a row
                    // with Code "USD" yields ["USD", "USD"].
                    currList.Add(new[] { currR.of[curr, "Code"].GetValue().ToString(), currR.of[curr, "Code"].GetValue().ToString() });
                }
            }
            return currList;
        }
    }
}
