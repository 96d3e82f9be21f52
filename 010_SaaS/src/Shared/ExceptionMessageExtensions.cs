/*
 * Wraps a string in an ExceptionMessage with both of its message forms set to it.
 */
namespace SaaS.Shared
{
	public static class ExceptionMessageExtensions
	{
		public static ExceptionMessage S2(this string message)
		{
			return new ExceptionMessage(message);
		}
	}
}
