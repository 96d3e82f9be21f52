// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Models.HashExtensions.
using System;
using System.Security.Cryptography;
using System.Text;

namespace IdentityServer3.Core.Models
{
	public static class HashExtensions
	{
		public static string Sha256(this string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return string.Empty;
			}

			using (var sha = SHA256.Create())
			{
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(input)));
			}
		}
	}
}
