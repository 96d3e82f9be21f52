/*
 * Exception derived from ExceptionBase whose only constructor passes an ExceptionMessage to the
 * base.
 */
using SaaS.Exceptions;
using SaaS.Shared;

namespace SaaS.WebUI.AdminUI.StoredValues
{
	public class StoredValueDataException : ExceptionBase
	{
		public StoredValueDataException(ExceptionMessage message) : base(message){}
	}
}
