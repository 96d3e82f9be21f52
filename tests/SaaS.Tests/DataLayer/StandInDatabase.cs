using System;
using System.Diagnostics;
using System.IO;
using DataLayer;
using SqlServerStandIn;

namespace SaaS.Tests.DataLayer
{
	/// <summary>
	/// The tenant database of the tests: PostgreSQL through the SQL Server stand-in, on TENANT_DB_PORT (default 55433, as
	/// tools/test.sh starts it with tools/db/db.sh; started here the same way if it isn't running). Holds a test table
	/// standin_test_item that each test class makes anew.
	/// </summary>
	public sealed class StandInDatabase
	{
		public readonly string ConnectionString;

		public StandInDatabase()
		{
			string port = Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433";
			ConnectionString = $"Host=127.0.0.1;Port={port};Database=tenant;Username=postgres;Pooling=true";
			if (!CanConnect())
				StartWithDbScript(port);
			Run("DROP TABLE IF EXISTS standin_test_item",
				"CREATE TABLE standin_test_item (recid citext PRIMARY KEY, subject citext, status citext, "
					+ "isactive boolean NOT NULL DEFAULT false, createddatetime timestamp, amount numeric(19,4))",
				"CREATE UNIQUE INDEX subject_unique ON standin_test_item (subject)");
		}

		public Connection Open()
		{
			return new Connection(new ConnectionParams(StandInProviderFactory.ProviderName, ConnectionString, false, "localhost"));
		}

		public void Run(params string[] statements)
		{
			using (var connection = Open())
			{
				foreach (var sql in statements)
				{
					using (var command = new SimpleCommand(sql) { Connection = connection })
						command.Execute();
				}
			}
		}

		private bool CanConnect()
		{
			try
			{
				using (var c = new StandInConnection(ConnectionString))
					c.Open();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static void StartWithDbScript(string port)
		{
			for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
			{
				string script = Path.Combine(dir.FullName, "tools", "db", "db.sh");
				if (!File.Exists(script))
					continue;
				using (var p = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" start {port}") { UseShellExecute = false }))
					p.WaitForExit();
				return;
			}
		}
	}
}
