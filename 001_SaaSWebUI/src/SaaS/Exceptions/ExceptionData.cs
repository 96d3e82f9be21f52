/*
 * Serializable message, exception type and stack trace of an error, kept as plain data.
 */
using System;

namespace SaaS.Exceptions
{
	[Serializable]
	public class ExceptionData
	{
		public string Message { get; set; }

		public string ExceptionType { get; set; }

		public string StackTrace { get; set; }
	}
}
