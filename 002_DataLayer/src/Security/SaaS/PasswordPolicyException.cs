/*
 * Exception for password-policy failures; when built with a message it marks itself localized and
 * ready for the UI.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Security.SaaS
{
	[Serializable]
	public class PasswordPolicyException : ExceptionBase
	{
		public PasswordPolicyException()
			: base()
		{
		}

		public PasswordPolicyException(ExceptionMessage message)
			: base(message)
		{
			// Only this constructor sets these flags; the parameterless and serialization
			// constructors leave them as the base type sets them.
			this.IsLocalized = true;
			this.IsUIReady = true;
		}

		protected PasswordPolicyException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
