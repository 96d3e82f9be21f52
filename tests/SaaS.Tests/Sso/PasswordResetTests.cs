/*
 * Tests the forgot-password request and the minimum-password-age check against the tenant database
 * reached through TenantData. The first test sets up two profiles that share one e-mail, asks for
 * a reset once by login and once by e-mail, then reads the token from the newest file in
 * App_Data/mail and checks it with isAccessTokenValid. The second test sets MinimumPasswordAge to
 * 1 for its run and writes the earlier value back in a finally block, so other tests keep the old
 * policy.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DataLayer;
using DataLayer.Security;
using DataLayer.Security.Password;
using SaaS.Tests.Session;
using Xunit;

namespace SaaS.Tests.Sso
{
	// forgot password (PasswordPolicy.OneTimePasswordRequest): the one user found by login or email is mailed a reset link whose token is valid for that user only
	public class PasswordResetTests
	{
		[Fact]
		public void RequestMailsALinkWhoseTokenIsValidForThatUserOnly()
		{
			// SetEmail below gives this user the same e-mail as the ResetOther profile, so two
			// profiles share reset@test.
			TenantData.AddUser("6A6A6A6A6A6A6A6A6A6A6A6A6A6A6A6A", "ResetTestUser", "Start#1234");
			TenantData.Replace("Profile", "6A6A6A6A6A6A6A6A6A6A6A6A6A6A6A6B", ("LoginID", "ResetOther"), ("IsInternalAuth", true), ("PrimaryEmail", "reset@test"));
			SetEmail("6A6A6A6A6A6A6A6A6A6A6A6A6A6A6A6A", "reset@test");
			// Mail is written as files into this folder; counting them first lets the test prove
			// that exactly one message was added.
			var mail = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "mail");
			var before = Directory.Exists(mail) ? Directory.GetFiles(mail).Length : 0;

			var status = PasswordPolicy.OneTimePasswordRequest(null, "ResetTestUser", null, "localhost", PasswordHashAlgorithm.SHA512, TenantData.Tenant());
			// The e-mail matches both profiles, so this request returns MultipleUsers, and the
			// count check below shows it mailed nothing.
			var ambiguous = PasswordPolicy.OneTimePasswordRequest(null, null, "reset@test", "localhost", PasswordHashAlgorithm.SHA512, TenantData.Tenant());

			Assert.Equal(OneTimePasswordRequestStatus.Success, status);
			Assert.Equal(OneTimePasswordRequestStatus.MultipleUsers, ambiguous);
			// Ordering by write time makes the last file the mail of the successful request.
			var sent = new DirectoryInfo(mail).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToList();
			Assert.Equal(before + 1, sent.Count);
			// The token is the run of uppercase hex digits after accessToken= in the mail body.
			var token = Regex.Match(File.ReadAllText(sent.Last().FullName), "accessToken=([0-9A-F]+)").Groups[1].Value;
			Assert.True(PasswordPolicy.isAccessTokenValid(token, "ResetTestUser", TenantData.Tenant()));
			Assert.False(PasswordPolicy.isAccessTokenValid(token, "ResetOther", TenantData.Tenant()));
			// Dropping the first character and appending 0 keeps the length and hex form but
			// changes the value; this overload is given no login id.
			Assert.False(PasswordPolicy.isAccessTokenValid(token.Substring(1) + "0", TenantData.Tenant()));
		}

		/// <summary>
		/// Writes PrimaryEmail straight into the Profile row with the given RecId, through a
		/// Connection and Update disposed at the end.
		/// </summary>
		private static void SetEmail(string recId, string email)
		{
			using (var connection = new Connection(TenantData.Tenant()))
			using (var update = new Update("Profile") { Connection = connection })
			{
				update.SetValue("PrimaryEmail", email);
				update.AddWhere(r => r.tf["RecId"] == recId);
				update.Execute();
			}
		}

		[Fact]
		public void MinimumPasswordAgeLetsAUserWhoNeverChangedThePasswordAskForAReset()
		{
			TenantData.AddUser("6A6A6A6A6A6A6A6A6A6A6A6A6A6A6A6C", "ResetNeverChanged", "Start#1234");
			TenantData.Replace("Profile", "6A6A6A6A6A6A6A6A6A6A6A6A6A6A6A6D", ("LoginID", "ResetChangedToday"), ("ProfileType", "Employee"), ("PrimaryEmail", "changedtoday@test"));
			// An active history row created now marks ResetChangedToday as having changed the
			// password today, which a one-day minimum age forbids.
			TenantData.Replace("Bradalin_data_password_history", "6A6A6A6A6A6A6A6A6A6A6A6A6A6A6A6D", ("LoginID", "ResetChangedToday"), ("CreatedDateTime", DateTime.UtcNow), ("IsActive", true));
			using (var connection = new Connection(TenantData.Tenant()))
			{
				// The stored value is read first so the finally block can restore it even when an
				// assertion fails.
				var before = PasswordPolicy.ReadFromDB(connection).MinimumPasswordAge;
				SystemSettingsController.Update(connection, "PasswordPolicy", "MinimumPasswordAge", 1);
				try
				{
					// as the forgot-password page asks before it mails the link: no password history and no stored password date
					Assert.True(Authentication.CheckForMinimumPasswordAgeCondition("ResetNeverChanged", TenantData.Tenant()));
					// asked by e-mail only: the employee with that e-mail changed the password today
					Assert.False(Authentication.CheckForMinimumPasswordAgeCondition("", TenantData.Tenant(), "changedtoday@test"));
				}
				finally
				{
					SystemSettingsController.Update(connection, "PasswordPolicy", "MinimumPasswordAge", before);
				}
			}
		}
	}
}
