/*
 * Looks up the employee profile that matches an incident person and returns its RecId,
 * sapBusinessPartnerId, PrimaryEmail and sapPersonIdExt as strings. It matches on
 * sapBusinessPartnerId when the person has a PersonId, and otherwise on PrimaryEmail.
 */
using System.Collections.Generic;
using DataLayer;
using SaaS.SAPShared;
using static DataLayer.QuerySyntax;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public partial class EmployeeHandler
    {
        private static readonly string[] EmployeeFields = { "RecId", "sapBusinessPartnerId", "PrimaryEmail", "sapPersonIdExt" };

        private bool FindHeatEmployee(IctIncidentPerson person, out Dictionary<string, object> employee)
        {
            employee = null;
            using (var connection = new Connection(_sapIntegrationService.CurrentSessionContext))
            {
                var query = new Query(null);
                query.Connection = connection;
                query.AddTable(new Table("Profile", "Employee"));
                query.AddFields(EmployeeFields);
                // If a PersonId is given but matches no record, the result is false and the email
                // is not tried.
                if (!string.IsNullOrEmpty(person.PersonId))
                {
                    var personId = person.PersonId;
                    query.AddWhere(r => r.tf["sapBusinessPartnerId"] == personId);
                }
                else
                {
                    var email = person.Email;
                    query.AddWhere(r => r.tf["PrimaryEmail"] == email);
                }

                // Only the first record is read and later matches are ignored; when nothing
                // matches, the dictionary stays null.
                foreach (var record in query)
                {
                    employee = new Dictionary<string, object>();
                    foreach (var field in EmployeeFields)
                    {
                        employee[field] = record.tf[field].GetString();
                    }
                    return true;
                }
            }

            return false;
        }
    }
}
