/*
 * Exception data extended with the fields ExceptionBase.GetSaasExceptionData fills: internal text,
 * error code, timestamp, logging and display flags.
 */
using System;

namespace SaaS.Exceptions
{
	[Serializable]
	public class SaasExceptionData : ExceptionData
	{
		public string InternalMessage { get; set; }

		public string ErrorCode { get; set; }

		public DateTime Timestamp { get; set; }

		public bool IsLogged { get; set; }

		public bool IsUIReady { get; set; }

		public string LogEntryId { get; set; }
	}
}
