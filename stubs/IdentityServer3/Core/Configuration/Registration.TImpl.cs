// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Configuration.Registration<T, TImpl>.
using System;

namespace IdentityServer3.Core.Configuration
{
	public class Registration<T, TImpl> : Registration<T>
		where T : class
		where TImpl : T
	{
		public Registration()
			: base(typeof(TImpl))
		{
		}
	}
}
