/*
 * Extension methods that localize a format string through S._S. Each picks the overload by whether
 * arguments or an HTTP request are present.
 */
using Microsoft.AspNetCore.Http;

namespace DataLayer
{
	public static class StringLocalizationExtensions
	{
		public static string S(this string format, params object[] args)
		{
			return args == null || args.Length == 0 ? global::DataLayer.S._S(format) : global::DataLayer.S._S(format, args);
		}

		public static string S(this string format, HttpRequest request, params object[] args)
		{
			if (args == null || args.Length == 0)
			{
				return request == null ? global::DataLayer.S._S(format) : global::DataLayer.S._S(format, request);
			}

			// With arguments and a request, the request comes first in the call, unlike the
			// two-argument form above.
			return request == null ? global::DataLayer.S._S(format, args) : global::DataLayer.S._S(request, format, args);
		}
	}
}
