/*
 * Starts the test LDAP server on first use and answers its address. Lazy runs the start at most
 * once per process, and a failed start is cached, so every later read of Address throws the same
 * exception. The start walks up from the test binaries' folder until it finds tools/ldap/ldap.sh,
 * runs it with bash as "start <port>" and throws on a non-zero exit code. UserDn builds the entry
 * name for a uid under ou=People.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SaaS.Tests.Integrations
{
	/// <summary>The private slapd of tools/ldap/ldap.sh (LDAP_PORT, default 3891), started for the tests that need it.</summary>
	internal static class LdapDirectory
	{
		public const string Password = "Ldap#1234";

		private static readonly Lazy<string> Server = new Lazy<string>(() =>
		{
			string port = Environment.GetEnvironmentVariable("LDAP_PORT") ?? "3891";
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (dir != null && !File.Exists(Path.Combine(dir.FullName, "tools", "ldap", "ldap.sh")))
			{
				dir = dir.Parent;
			}
			using (var p = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(dir.FullName, "tools", "ldap", "ldap.sh")}\" start {port}") { UseShellExecute = false }))
			{
				p.WaitForExit();
				if (p.ExitCode != 0)
				{
					throw new InvalidOperationException("tools/ldap/ldap.sh start failed");
				}
			}
			return "127.0.0.1:" + port;
		});

		public static string Address => Server.Value;

		public static string UserDn(string uid) => $"uid={uid},ou=People,dc=example,dc=test";
	}
}
