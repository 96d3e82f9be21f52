/*
 * Runs a directory synchronization end to end. A wizard configuration is stored as JSON through
 * LdapService.InsertWizardData, the sync is started by its name with PerformSynchronizationByName,
 * and the result is read back as OrganizationalUnit rows. The configuration maps each entry's ou
 * to the record's Name and its description to Description. A second test shows that a
 * configuration name with no stored configuration raises LdapServiceException.
 */
using System;
using System.Linq;
using DataLayer;
using SaaS.Tests.Records;
using SaaS.WebUI.Services;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class LdapSyncTests
	{
		[Fact]
		public void SynchronizingAConfigurationCreatesARecordForEachEntryFound()
		{
			var session = RecordSession.Admin();
			// A six-character random suffix keeps the configuration name unique on every run, so
			// reruns never find an older configuration with the same name.
			string name = "Example departments " + Guid.NewGuid().ToString("N").Substring(0, 6);
			string data = "{\"settingName\":\"" + name + "\",\"server\":\"" + LdapDirectory.Address + "\",\"userName\":\"cn=admin,dc=example,dc=test\"," +
				"\"password\":\"Admin#1234\",\"openLdap\":true,\"AuthType\":\"Basic\",\"baseDn\":\"ou=Departments,dc=example,dc=test\"," +
				"\"filters\":\"(&(objectClass=organizationalUnit)(ou=Fin*))\",\"businessObject\":\"OrganizationalUnit#\",\"businessObjectIdField\":\"Name\"," +
				"\"directoryIdField\":\"ou\",\"fieldMappings\":{\"Description\":\"description\"}}";
			using (var connection = RecordSession.Open(session))
			using (var delete = new Delete("OrganizationalUnit") { Connection = connection })
			{
				// The test deletes any existing Finance unit first, so the later query can only
				// see what this sync creates.
				delete.AddWhere(r => r.tf["Name"] == (DataValue)"Finance");
				delete.Execute();
				LdapService.InsertWizardData(connection, Guid.NewGuid().ToString("N").ToUpperInvariant(), name, "LDAP", data, true);
			}

			LdapService.PerformSynchronizationByName(name, session);

			using (var connection = RecordSession.Open(session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("OrganizationalUnit");
				query.AddFields("Name", "Description");
				query.AddWhere(r => r.tf["Name"] == (DataValue)"Finance");
				// Joining both fields with "|" lets one sequence comparison check the name, the
				// description and the count of exactly one row.
				var rows = query.Select(r => r.tf["Name"].GetString() + "|" + r.tf["Description"].GetString()).ToList();
				Assert.Equal(new[] { "Finance|Finance and accounting" }, rows);
			}
		}

		[Fact]
		public void AnUnknownConfigurationNameIsRefused()
		{
			Assert.Throws<LdapServiceException>(() => LdapService.PerformSynchronizationByName("No such directory", RecordSession.Admin()));
		}
	}
}
