/*
 * Exception for SaaS authentication failures that carries an ExceptionMessage and can wrap an
 * inner exception.
 */
using System;
using System.Runtime.Serialization;
using SaaS.Exceptions;
using SaaS.Shared;

namespace DataLayer.Security.SaaS
{
	[Serializable]
	public class AuthenticationSaaSException : ExceptionBase
	{
		public AuthenticationSaaSException()
			: base()
		{
		}

		public AuthenticationSaaSException(ExceptionMessage message)
			: base(message)
		{
		}

		public AuthenticationSaaSException(ExceptionMessage message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Used when the exception is deserialized, so it is protected and passes the data straight
		/// to the base type.
		/// </summary>
		protected AuthenticationSaaSException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
