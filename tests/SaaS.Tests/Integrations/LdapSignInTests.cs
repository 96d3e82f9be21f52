/*
 * Runs sign-in and root-entry reads against a live LDAP directory, using LdapDirectory's address,
 * user DNs and shared password. The first two tests pass identical flags to AuthenticateLDAP and
 * differ only in the password, so the true result followed by the false one shows that the
 * password decides the outcome. The third test opens an LdapCredentials session and lists the
 * controls the server advertises.
 */
using System.Linq;
using DataLayer.Security;
using SaaS.WebUI.LDAP;
using ServiceManager.DirectoryService.LdapConnectionService;
using Xunit;

namespace SaaS.Tests.Integrations
{
	public class LdapSignInTests
	{
		[Fact]
		public void AnLdapUserWithHisPasswordIsAuthenticatedBySlapd()
		{
			Assert.True(AuthenticationCommon.AuthenticateLDAP(LdapDirectory.UserDn("mchen"), LdapDirectory.Password, LdapDirectory.Address, true, false, null, "localhost"));
		}

		[Fact]
		public void AWrongPasswordIsRefused()
		{
			Assert.False(AuthenticationCommon.AuthenticateLDAP(LdapDirectory.UserDn("mchen"), "Ldap#12345", LdapDirectory.Address, true, false, null, "localhost"));
		}

		[Fact]
		public void TheDirectorysSupportedControlsAreReadFromItsRootEntry()
		{
			var credentials = new LdapCredentials { Server = LdapDirectory.Address, UserName = LdapDirectory.UserDn("ljones"), Password = LdapDirectory.Password, OpenLdapAuth = true };

			var controls = LdapManager.GetSupportedControls(credentials).ToList();

			Assert.Contains("1.2.840.113556.1.4.319", controls); // simple paged results, which the sync pages with
		}
	}
}
