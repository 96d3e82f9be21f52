using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace DataLayer.Security.Password
{
	[Serializable]
	public class PasswordPolicy
	{
		private const string LowerChars = "abcdefghijkmnopqrstuvwxyz";
		private const string UpperChars = "ABCDEFGHJKLMNPQRSTUVWXYZ";
		private const string DigitChars = "23456789";
		private const string SpecialChars = "!@#$%^&*()-_=+[]{};:,.?";

		private const string SettingsCategory = "PasswordPolicy";

		public static bool skipCheck;

		public int internalPasswordComplexityType { get; set; }

		public int MinimumLength { get; set; } = 8;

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

		public static bool isAccessTokenValid(string accessToken, string userId, ConnectionParams connectionParams)
		{
			throw new NotImplementedException();
		}

		public static bool isAccessTokenValid(string accessToken, ConnectionParams connectionParams)
		{
			throw new NotImplementedException();
		}

		public static OneTimePasswordRequestStatus OneTimePasswordRequest(ISessionContext sessionContext, string userName, string email, string tenantId,
			PasswordHashAlgorithm hashAlgorithm, ConnectionParams connectionParams)
		{
			throw new NotImplementedException();
		}

		/// <summary>The tenant's policy: the settings of category PasswordPolicy (one per property), defaults for the others.</summary>
		public static PasswordPolicy ReadFromDB(IConnection connection)
		{
			var policy = new PasswordPolicy();
			var settings = SystemSettingsController.Get(connection, SettingsCategory);
			foreach (var property in typeof(PasswordPolicy).GetProperties())
			{
				object value;
				if (settings.TryGetValue(property.Name, out value) && value != null)
				{
					property.SetValue(policy, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
				}
			}
			return policy;
		}

		public static PasswordPolicy ReadFromDB(ISessionContext sessionContext)
		{
			using (var connection = new Connection(sessionContext))
			{
				return ReadFromDB(connection);
			}
		}

		public static PasswordPolicy GetPasswordPolicy(IConnection connection)
		{
			return ReadFromDB(connection);
		}

		public static IEnumerable<string[]> GetPasswordComplexityTypes(ISessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		public void SaveToDB(ISessionContext sessionContext, ChangeLogState complexityChangeLogState, ChangeLogState policyChangeLogState)
		{
			using (var connection = new Connection(sessionContext))
			{
				foreach (var property in typeof(PasswordPolicy).GetProperties())
				{
					SystemSettingsController.Update(connection, SettingsCategory, property.Name, property.GetValue(this));
				}
			}
		}

		public PasswordPolicy EffectivePolicyNeutralisedWithAttributes(ISessionContext sessionContext)
		{
			var effective = (PasswordPolicy)MemberwiseClone();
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
			return GetViolations(password).Count == 0;
		}

		public bool CheckNewPasswordValidity(string password, out string errorMessage)
		{
			errorMessage = GetErrorMessage(password);
			return string.IsNullOrEmpty(errorMessage);
		}

		public string GetErrorMessage(string password)
		{
			List<string> violations = GetViolations(password);
			return violations.Count == 0 ? string.Empty : "Password " + string.Join(", ", violations) + ".";
		}

		public string GeneratePassword()
		{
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
			string all = LowerChars + UpperChars + DigitChars + (RequireSpecialCharacter ? SpecialChars : string.Empty);

			using (var random = RandomNumberGenerator.Create())
			{
				var chars = new List<char>();
				foreach (string set in required)
				{
					chars.Add(set[Next(random, set.Length)]);
				}
				while (chars.Count < length)
				{
					chars.Add(all[Next(random, all.Length)]);
				}
				return new string(chars.OrderBy(c => Next(random, int.MaxValue)).ToArray());
			}
		}

		private List<string> GetViolations(string password)
		{
			var violations = new List<string>();
			if (skipCheck)
			{
				return violations;
			}

			password = password ?? string.Empty;
			if (password.Length < MinimumLength)
			{
				violations.Add("must be at least " + MinimumLength + " characters long");
			}
			if (MaximumLength > 0 && password.Length > MaximumLength)
			{
				violations.Add("must be at most " + MaximumLength + " characters long");
			}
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
			if (RequireSpecialCharacter && password.All(char.IsLetterOrDigit))
			{
				violations.Add("must contain a special character");
			}
			return violations;
		}

		private static int Next(RandomNumberGenerator random, int maxExclusive)
		{
			var bytes = new byte[4];
			random.GetBytes(bytes);
			return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxExclusive);
		}
	}
}
