/*
 * Error handling for an exception or its data; ref lets a handler replace either.
 */
using System;

namespace SaaS.Exceptions
{
	public interface IExceptionHandlerStrategy
	{
		void HandleException(ref Exception ex);

		void HandleException(ref ExceptionData exData);
	}
}
