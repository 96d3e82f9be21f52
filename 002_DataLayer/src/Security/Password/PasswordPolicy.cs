/*
 * Holds a tenant's password rules and the password-reset flow built around them. The rules are
 * loaded from and saved to the PasswordPolicy settings category by reflecting over the public
 * properties, so each property name is also a setting key. GetViolations is the one check behind
 * DoesPasswordMeetRequirements, CheckNewPasswordValidity and GetErrorMessage, and the static
 * skipCheck switches it off for every instance. OneTimePasswordRequest stores a salted random
 * token and its issue time in the user's Profile row, then mails a link carrying the plain token.
 * GetAccessTokenLoginId later matches a presented token against those rows within AccessTokenDays.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Security.Cryptography;
using static DataLayer.QuerySyntax;

namespace DataLayer.Security.Password
{
	[Serializable]
	public class PasswordPolicy
	{
		private const string LowerChars = "abcdefghijkmnopqrstuvwxyz";
		private const string UpperChars = "ABCDEFGHJKLMNPQRSTUVWXYZ";
		private const string DigitChars = "23456789";
		private const string SpecialChars = "!@#$%^&*()-_=+[]{};:,.?";

		/// <summary>
		/// Settings category read by ReadFromDB and written by SaveToDB.
		/// </summary>
		private const string SettingsCategory = "PasswordPolicy";

		/// <summary>
		/// Token lifetime in days, counted from TempPwdDatetime; the reset mail also quotes it.
		/// </summary>
		private const int AccessTokenDays = 3;

		/// <summary>
		/// Static, so setting it affects every policy in the process: GetViolations reports nothing
		/// and EffectivePolicyNeutralisedWithAttributes relaxes its copy.
		/// </summary>
		public static bool skipCheck;

		/// <summary>
		/// As a public property it is stored under its own name, like every other property.
		/// </summary>
		public int internalPasswordComplexityType { get; set; }

		/// <summary>
		/// These initializers are the values kept when the settings category lacks a key or holds
		/// null for it.
		/// </summary>
		public int MinimumLength { get; set; } = 8;

		/// <summary>
		/// A value of 0 or less means no upper limit in GetViolations.
		/// </summary>
		public int MaximumLength { get; set; } = 128;

		public bool RequireLowerCase { get; set; } = true;

		public bool RequireUpperCase { get; set; } = true;

		public bool RequireDigit { get; set; } = true;

		public bool RequireSpecialCharacter { get; set; }

		public int HistoryDepth { get; set; }

		public bool PreventReuse { get; set; }

		public int PreventReuseCount { get; set; }

		public int MinimumPasswordAge { get; set; }

		public int MaximumPasswordAge { get; set; }

		/// <summary>A reset link's access token is kept salted as the user's temporary password, valid three days (as a temporary password at sign-in).</summary>
		public static bool isAccessTokenValid(string accessToken, string userId, ConnectionParams connectionParams)
		{
			// Narrows the search to the row whose LoginID equals userId.
			return GetAccessTokenLoginId(accessToken, userId, connectionParams) != null;
		}

		public static bool isAccessTokenValid(string accessToken, ConnectionParams connectionParams)
		{
			// Passes null, so every Profile row is searched and the first match wins.
			return GetAccessTokenLoginId(accessToken, null, connectionParams) != null;
		}

		/// <summary>The login ID of the user (of all users when userId is null) whose unexpired reset access token this is; null when none.</summary>
		public static string GetAccessTokenLoginId(string accessToken, string userId, ConnectionParams connectionParams)
		{
			// An empty token or missing connection parameters give null without opening a
			// connection.
			if (string.IsNullOrEmpty(accessToken) || connectionParams == null)
			{
				return null;
			}

			using (var connection = new Connection(connectionParams, Connection.State.Open))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(new Table("Profile"));
				if (userId != null)
				{
					// Without a userId no condition is added, and the loop scans all profiles.
					query.AddWhere(r => r.tf["LoginID"] == userId);
				}
				query.AddFields("LoginID", "TempInternalAuthPassword", "TempPwdDatetime");
				foreach (Record r in query)
				{
					var token = (string)r.tf["TempInternalAuthPassword"];
					var issued = r.tf["TempPwdDatetime"].FetchDateTime();
					// A row matches only with a non-empty stored token, an issue time, and an
					// issue time plus three days later than the local now. For example, a token
					// issued Monday at 09:00 is accepted until Thursday at 09:00. This uses the
					// same local clock that OneTimePasswordRequest writes with.
					if (!string.IsNullOrEmpty(token) && issued.HasValue && issued.Value.AddDays(AccessTokenDays) > DateTime.Now
						&& PasswordField.CompareSaltedPassword(token, accessToken))
					{
						// Returns on the first match, leaving the remaining rows unread.
						return (string)r.tf["LoginID"];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Forgot password: finds the one user with this login ID and/or primary email, keeps a new access token as the
		/// user's temporary password and mails the user a link to Account/ResetPassword with it.
		/// </summary>
		public static OneTimePasswordRequestStatus OneTimePasswordRequest(ISessionContext sessionContext, string userName, string email, string tenantId,
			PasswordHashAlgorithm hashAlgorithm, ConnectionParams connectionParams)
		{
			// With neither a login ID nor an email there is nothing to look up, so it reports
			// UserWasNotFound without touching the database.
			if (string.IsNullOrEmpty(userName) && string.IsNullOrEmpty(email))
			{
				return OneTimePasswordRequestStatus.UserWasNotFound;
			}

			using (var connection = new Connection(connectionParams, Connection.State.Open))
			{
				// Each tuple holds LoginID, PrimaryEmail, Disabled and IsInternalAuth, with null
				// flags read as false.
				var users = new List<Tuple<string, string, bool, bool>>();
				using (var query = new Query { Connection = connection })
				{
					query.AddTable(new Table("Profile"));
					// Each given value adds its own filter, and when both are given, both filters
					// go on the same query.
					if (!string.IsNullOrEmpty(userName))
					{
						query.AddWhere(r => r.tf["LoginID"] == userName);
					}
					if (!string.IsNullOrEmpty(email))
					{
						query.AddWhere(r => r.tf["PrimaryEmail"] == email);
					}
					query.AddFields("LoginID", "PrimaryEmail", "Disabled", "IsInternalAuth");
					foreach (Record r in query)
					{
						users.Add(Tuple.Create((string)r.tf["LoginID"], (string)r.tf["PrimaryEmail"],
							r.tf["Disabled"].FetchBool() ?? false, r.tf["IsInternalAuth"].FetchBool() ?? false));
					}
				}

				if (users.Count == 0)
				{
					return OneTimePasswordRequestStatus.UserWasNotFound;
				}
				// The checks run in order: no row, more than one row, disabled, no internal
				// authentication, no email. The first that holds decides the status, and no token
				// is stored.
				if (users.Count > 1)
				{
					return OneTimePasswordRequestStatus.MultipleUsers;
				}
				var user = users[0];
				if (user.Item3)
				{
					return OneTimePasswordRequestStatus.UserInactive;
				}
				if (!user.Item4)
				{
					return OneTimePasswordRequestStatus.NoPassword;
				}
				if (string.IsNullOrEmpty(user.Item2))
				{
					return OneTimePasswordRequestStatus.PasswordLinkGenerationFailed;
				}

				// The 20 random bytes become 40 uppercase hex digits: BitConverter writes pairs
				// joined by dashes, such as 3F-A0-..., and the dashes are removed.
				var tokenBytes = new byte[20];
				using (var random = RandomNumberGenerator.Create())
				{
					random.GetBytes(tokenBytes);
				}
				string accessToken = BitConverter.ToString(tokenBytes).Replace("-", string.Empty);

				using (var update = new Update("Profile") { Connection = connection })
				{
					// Only the salted form is stored, so the plain token exists only in the mail
					// link. TempPwdDatetime starts the window that GetAccessTokenLoginId checks.
					update.SetValue("TempInternalAuthPassword", PasswordField.CreateSaltedPassword(hashAlgorithm, accessToken));
					update.SetValue("TempPwdDatetime", DateTime.Now);
					update.AddWhere(r => r.tf["LoginID"] == user.Item1);
					// Anything other than exactly one updated row is reported as a failure, before
					// any mail is sent.
					if (update.Execute() != 1)
					{
						return OneTimePasswordRequestStatus.PasswordLinkGenerationFailed;
					}
				}

				using (var message = new MailMessage())
				using (var client = new SmtpClient())
				{
					// Applies pickup-directory delivery and the configured sender before the
					// recipient and body are filled in.
					ApplyMailSettings(client, message);
					message.To.Add(user.Item2);
					message.Subject = "Password reset";
					message.Body = "A password reset was requested for " + user.Item1 + " (" + tenantId + "). Set a new password within "
						+ AccessTokenDays + " days at " + ResetPasswordUrl(accessToken);
					client.Send(message);
				}
			}
			return OneTimePasswordRequestStatus.Success;
		}

		/// <summary>Sends through web.config's mail settings (Mono's SmtpClient reads only the server of them), from its sender.</summary>
		internal static void ApplyMailSettings(SmtpClient client, MailMessage message)
		{
			// A null section leaves both the client and the message unchanged.
			var settings = MailSettings();
			if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
			{
				client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
				// A host already set on the client is kept; otherwise the configured network host
				// is copied over.
				client.Host = string.IsNullOrEmpty(client.Host) ? settings.Network.Host : client.Host;
				// Path.Combine returns the configured location itself when it is absolute, and
				// otherwise resolves it under the application base directory. CreateDirectory does
				// nothing when the directory already exists.
				client.PickupDirectoryLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings.SpecifiedPickupDirectory.PickupDirectoryLocation);
				Directory.CreateDirectory(client.PickupDirectoryLocation);
			}
			// A From already set by the caller is never overwritten.
			if (message.From == null && !string.IsNullOrEmpty(settings?.From))
			{
				message.From = new MailAddress(settings.From);
			}
		}

		/// <summary>The mail settings of the application's configuration file (also where System.Web has taken over the configuration system).</summary>
		private static SmtpSection MailSettings()
		{
			const string section = "system.net/mailSettings/smtp";
			var settings = ConfigurationManager.GetSection(section) as SmtpSection;
			string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			// The section from ConfigurationManager is used as it is whenever it has a From.
			if ((settings == null || string.IsNullOrEmpty(settings.From)) && File.Exists(file))
			{
				// Mono's System.Web, once loaded outside a web host, answers the defaults instead of the file's section: it is read as XML
				var smtp = new System.Xml.XmlDocument();
				smtp.Load(file);
				var element = smtp.SelectSingleNode("/configuration/system.net/mailSettings/smtp") as System.Xml.XmlElement;
				if (element != null)
				{
					// The rebuilt section carries only from, deliveryMethod, the pickup directory
					// and the network host. Any deliveryMethod other than SpecifiedPickupDirectory
					// counts as Network.
					settings = new SmtpSection { From = element.GetAttribute("from") };
					settings.DeliveryMethod = element.GetAttribute("deliveryMethod") == "SpecifiedPickupDirectory" ? SmtpDeliveryMethod.SpecifiedPickupDirectory : SmtpDeliveryMethod.Network;
					settings.SpecifiedPickupDirectory.PickupDirectoryLocation = (element.SelectSingleNode("specifiedPickupDirectory/@pickupDirectoryLocation") as System.Xml.XmlAttribute)?.Value;
					settings.Network.Host = (element.SelectSingleNode("network/@host") as System.Xml.XmlAttribute)?.Value;
				}
			}
			// Returns null when the section is missing and the file holds no smtp element.
			return settings;
		}

		private static string ResetPasswordUrl(string accessToken)
		{
			var context = System.Web.HttpContext.Current;
			string root = context != null
				? context.Request.Url.GetLeftPart(UriPartial.Authority) + context.Request.ApplicationPath.TrimEnd('/')
				: string.Empty;
			// The token holds only hex digits, so it goes into the query string without escaping.
			return root + "/Account/ResetPassword?accessToken=" + accessToken;
		}

		/// <summary>The tenant's policy: the settings of category PasswordPolicy (one per property), defaults for the others.</summary>
		public static PasswordPolicy ReadFromDB(IConnection connection)
		{
			// Starts from the property initializers, so a missing or null setting keeps its
			// default; for example, MinimumLength stays 8.
			var policy = new PasswordPolicy();
			var settings = SystemSettingsController.Get(connection, SettingsCategory);
			foreach (var property in typeof(PasswordPolicy).GetProperties())
			{
				object value;
				if (settings.TryGetValue(property.Name, out value) && value != null)
				{
					// Convert.ChangeType with the invariant culture turns a stored value such as
					// "10" into the property's type. A value that cannot be converted throws and
					// ends the read.
					property.SetValue(policy, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
				}
			}
			return policy;
		}

		public static PasswordPolicy ReadFromDB(ISessionContext sessionContext)
		{
			// Opens a connection from the session and disposes of it once the policy is read.
			using (var connection = new Connection(sessionContext))
			{
				return ReadFromDB(connection);
			}
		}

		public static PasswordPolicy GetPasswordPolicy(IConnection connection)
		{
			return ReadFromDB(connection);
		}

		/// <summary>The password complexity types of the tenant (Frs_def_password_complexities): id and name.</summary>
		public static IEnumerable<string[]> GetPasswordComplexityTypes(ISessionContext sessionContext)
		{
			using (var connection = new Connection(sessionContext))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(new Table("Frs_def_password_complexities"));
				query.AddFields("Id", "Name");
				query.AddOrderBy(r => r.tf["Id"], MetaDataDefinition.OrderByDirection.Ascending);
				// ToList runs the query before the using blocks dispose of the query and the
				// connection; a lazy sequence would be enumerated after they are closed.
				return query.Select(r => new[] { r.tf["Id"].GetString(), r.tf["Name"].GetString() }).ToList();
			}
		}

		public void SaveToDB(ISessionContext sessionContext, ChangeLogState complexityChangeLogState, ChangeLogState policyChangeLogState)
		{
			using (var connection = new Connection(sessionContext))
			{
				// Writes every public property under its own name, the same keys ReadFromDB reads,
				// so renaming a property moves its setting to a new key.
				foreach (var property in typeof(PasswordPolicy).GetProperties())
				{
					SystemSettingsController.Update(connection, SettingsCategory, property.Name, property.GetValue(this));
				}
			}
		}

		public PasswordPolicy EffectivePolicyNeutralisedWithAttributes(ISessionContext sessionContext)
		{
			// MemberwiseClone copies each value, so the caller's policy is left unchanged.
			var effective = (PasswordPolicy)MemberwiseClone();
			// Under skipCheck the copy needs only one character and no character classes.
			// MaximumLength, history and age settings are copied as they are.
			if (skipCheck)
			{
				effective.MinimumLength = 1;
				effective.RequireLowerCase = false;
				effective.RequireUpperCase = false;
				effective.RequireDigit = false;
				effective.RequireSpecialCharacter = false;
			}
			return effective;
		}

		public bool DoesPasswordMeetRequirements(string password)
		{
			// This and the two methods below all rest on GetViolations, so they agree on every
			// password.
			return GetViolations(password).Count == 0;
		}

		public bool CheckNewPasswordValidity(string password, out string errorMessage)
		{
			// An empty message means the password is valid; errorMessage is always assigned.
			errorMessage = GetErrorMessage(password);
			return string.IsNullOrEmpty(errorMessage);
		}

		public string GetErrorMessage(string password)
		{
			List<string> violations = GetViolations(password);
			// Joins the violations into one sentence. For example, "abcdefG" under the defaults
			// gives "Password must be at least 8 characters long, must contain a digit."
			return violations.Count == 0 ? string.Empty : "Password " + string.Join(", ", violations) + ".";
		}

		public string GeneratePassword()
		{
			// At least 12 characters even when MinimumLength is lower, while MinimumLength 16
			// gives 16.
			int length = Math.Max(MinimumLength, 12);
			var required = new List<string>();
			if (RequireLowerCase)
			{
				required.Add(LowerChars);
			}
			if (RequireUpperCase)
			{
				required.Add(UpperChars);
			}
			if (RequireDigit)
			{
				required.Add(DigitChars);
			}
			if (RequireSpecialCharacter)
			{
				required.Add(SpecialChars);
			}
			// The fill pool always holds lower-case letters, upper-case letters and digits, and
			// special characters only when they are required.
			string all = LowerChars + UpperChars + DigitChars + (RequireSpecialCharacter ? SpecialChars : string.Empty);

			using (var random = RandomNumberGenerator.Create())
			{
				var chars = new List<char>();
				// Taking one character from each required set guarantees every required class.
				// With the defaults and length 12, that gives 3 fixed characters and 9 drawn from
				// the pool.
				foreach (string set in required)
				{
					chars.Add(set[Next(random, set.Length)]);
				}
				while (chars.Count < length)
				{
					chars.Add(all[Next(random, all.Length)]);
				}
				// Ordering by a fresh random key for each character shuffles them, so the
				// guaranteed characters do not always come first.
				return new string(chars.OrderBy(c => Next(random, int.MaxValue)).ToArray());
			}
		}

		private List<string> GetViolations(string password)
		{
			var violations = new List<string>();
			// With skipCheck set, every password passes, including null or empty ones.
			if (skipCheck)
			{
				return violations;
			}

			// A null password is checked as an empty one.
			password = password ?? string.Empty;
			if (password.Length < MinimumLength)
			{
				violations.Add("must be at least " + MinimumLength + " characters long");
			}
			if (MaximumLength > 0 && password.Length > MaximumLength)
			{
				violations.Add("must be at most " + MaximumLength + " characters long");
			}
			// char.IsLower, IsUpper and IsDigit accept any Unicode letter or digit, not only the
			// ASCII characters in the generation pools.
			if (RequireLowerCase && !password.Any(char.IsLower))
			{
				violations.Add("must contain a lower case letter");
			}
			if (RequireUpperCase && !password.Any(char.IsUpper))
			{
				violations.Add("must contain an upper case letter");
			}
			if (RequireDigit && !password.Any(char.IsDigit))
			{
				violations.Add("must contain a digit");
			}
			// Any character that is neither a letter nor a digit, such as a space, counts as
			// special. An empty password fails this check as well.
			if (RequireSpecialCharacter && password.All(char.IsLetterOrDigit))
			{
				violations.Add("must contain a special character");
			}
			return violations;
		}

		/// <summary>
		/// maxExclusive must be positive; each caller passes a non-empty pool length or
		/// int.MaxValue.
		/// </summary>
		private static int Next(RandomNumberGenerator random, int maxExclusive)
		{
			var bytes = new byte[4];
			random.GetBytes(bytes);
			// Reads 4 random bytes as an unsigned 32-bit number and takes it modulo maxExclusive.
			// For example, 100 % 8 = 4 picks DigitChars[4], which is '6'.
			return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxExclusive);
		}
	}
}
