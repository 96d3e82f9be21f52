/*
 * Holds a stored password hash and checks plain-text passwords against it, creating new hashes as
 * Base64 text.
 */
using System;

namespace DataLayer
{
	public sealed class PasswordField
	{
		private string m_value;

		public PasswordField(string value)
		{
			m_value = value;
		}

		/// <summary>
		/// Returns an empty string so the stored hash never appears when the value is turned into
		/// text.
		/// </summary>
		public override string ToString()
		{
			return "";
		}

		public bool IsEqual(string plainTextPassword)
		{
			return CompareSaltedPassword(m_value, plainTextPassword);
		}

		public static int GetDataLength(PasswordHashAlgorithm algorithm)
		{
			return PasswordHash.GetStreamLength(algorithm);
		}
		
		public static int GetDataLength()
		{
			return 160;
		}

		public static string CreateSaltedPassword(PasswordHashAlgorithm algorithm, byte cost, string plainTextPassword)
		{
			return Convert.ToBase64String(PasswordHash.Create(algorithm, cost, plainTextPassword).ToBytes());
		}
		
		public static string CreateSaltedPassword(PasswordHashAlgorithm algorithm, string plainTextPassword)
		{
			return CreateSaltedPassword(algorithm, 0, plainTextPassword);
		}

		/// <summary>
		/// Returns false when no hash is stored or the text cannot be parsed as a hash.
		/// </summary>
		public static bool CompareSaltedPassword(string cipherTextPassword, string plainTextPassword)
		{
			if (cipherTextPassword == null) {
				return false;
			}

			PasswordHash pw;
			if (PasswordHash.TryCreate(cipherTextPassword, out pw) && pw != null) {
				return pw.AuthenticatePassword(plainTextPassword);
			} else {
				return false;
			}
		}
		
		/// <summary>
		/// Falls back to the enum's default value when the name is empty or does not parse.
		/// </summary>
		public static PasswordHashAlgorithm GetPasswordHashAlgorithm(string hashAlgorithm)
		{
			PasswordHashAlgorithm algorithm;
			if( !String.IsNullOrEmpty(hashAlgorithm)
				&& Enum.TryParse(hashAlgorithm, out algorithm) )
			{
				return algorithm;
			} else {
				return default(PasswordHashAlgorithm);
			}
		}
	}
}
