/*
 * Serializable outcome of a password change, carrying an integer code, a message, a validation
 * flag and an exception state. Implicit conversions to and from int let it be returned or compared
 * wherever an int code is used.
 */
using System;

namespace DataLayer.Security
{
	[Serializable]
	public class ChangePasswordResult
	{
		/// <summary>
		/// Ok is an alias of Success, so both are 0 and ToString reports the value as Success.
		/// </summary>
		public const int Unknown = -1;
		public const int Success = 0;
		public const int Ok = Success;
		public const int Failed = 1;
		public const int InvalidOldPassword = 2;
		public const int PasswordsDonotMatch = 3;
		public const int PasswordsAreSame = 4;
		public const int BadPasswordConfirmationOldPassword = 5;
		public const int BadNewPasswordConfirmation = 6;

		public ChangePasswordResult()
			: this(Unknown)
		{
		}

		public ChangePasswordResult(int code)
		{
			Code = code;
		}

		/// <summary>
		/// The bool form only ever produces Success with Validation true, or Failed with Validation
		/// false.
		/// </summary>
		public ChangePasswordResult(bool result, string message = null)
		{
			Code = result ? Success : Failed;
			Validation = result;
			Message = message;
		}

		public int Code { get; set; }

		public string Message { get; set; }

		public bool Validation { get; set; }

		public ValidationExceptionState ExceptionState { get; set; }

		public static implicit operator int(ChangePasswordResult result)
		{
			// A null result converts to Unknown (-1) instead of throwing.
			return result == null ? Unknown : result.Code;
		}

		public static implicit operator ChangePasswordResult(int code)
		{
			return new ChangePasswordResult(code);
		}

		public override string ToString()
		{
			switch (Code)
			{
				case Success:
					return nameof(Success);
				case Failed:
					return nameof(Failed);
				case InvalidOldPassword:
					return nameof(InvalidOldPassword);
				case PasswordsDonotMatch:
					return nameof(PasswordsDonotMatch);
				case PasswordsAreSame:
					return nameof(PasswordsAreSame);
				case BadPasswordConfirmationOldPassword:
					return nameof(BadPasswordConfirmationOldPassword);
				case BadNewPasswordConfirmation:
					return nameof(BadNewPasswordConfirmation);
				case Unknown:
					return nameof(Unknown);
				default:
					// Codes outside the list are printed as their number; for example, 7 gives
					// "7".
					return Code.ToString();
			}
		}
	}
}
