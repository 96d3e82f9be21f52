/*
 * Checks that making a dashboard a role's default removes that role from the comma-separated
 * RoleDefault list of the dashboard that held it. The test opens its own connection using the port
 * from TENANT_DB_PORT, inserts two dashboards with a random suffix, calls UpdateRoleDefaults and
 * reads both lists back.
 */
using System;
using DataLayer;
using SaaS.WebUI.Dashboard;
using SqlServerStandIn;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class DashboardRoleDefaultTests
	{
		private static Connection Open()
		{
			// Falls back to a fixed port when the environment variable is unset.
			string port = Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433";
			return new Connection(new ConnectionParams(StandInProviderFactory.ProviderName, $"Host=127.0.0.1;Port={port};Database=tenant;Username=postgres;Pooling=true", false, "localhost"));
		}

		private static void AddDashboard(Connection connection, string id, string roleDefault)
		{
			using (var insert = new Insert("Frs_def_dashboards") { Connection = connection })
			{
				insert.SetValue("Id", id);
				insert.SetValue("Name", id);
				insert.SetValue("RoleDefault", roleDefault);
				insert.Execute();
			}
		}

		private static string RoleDefault(Connection connection, string id)
		{
			return DashboardController.GetDefaultRoleList(id, connection);
		}

		[Fact]
		public void ARoleLeavesTheDashboardItWasDefaultForWhenAnotherBecomesItsDefault()
		{
			string suffix = Guid.NewGuid().ToString("N");
			string first = "A" + suffix, second = "B" + suffix;
			using (var connection = Open())
			{
				AddDashboard(connection, first, "Admin,SelfService");
				AddDashboard(connection, second, null);

				// Worked case: first starts as Admin,SelfService and second as null. After second
				// takes Admin, first keeps only SelfService and second holds Admin.
				DashboardController.UpdateRoleDefaults(second, "Admin", connection);

				Assert.Equal("SelfService", RoleDefault(connection, first));
				Assert.Equal("Admin", RoleDefault(connection, second));
			}
		}
	}
}
