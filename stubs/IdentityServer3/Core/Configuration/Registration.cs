// Stands in for IdentityServer3 (no NuGet package here): IdentityServer3.Core.Configuration.Registration.
using System;

namespace IdentityServer3.Core.Configuration
{
	/// <summary>
	/// Unlike IdentityServer3's Registration, this stub has no factory-delegate constructor and no
	/// registration name.
	/// </summary>
	public class Registration<T> where T : class
	{
		public Registration(T singleton)
		{
			if (singleton == null)
			{
				throw new ArgumentNullException("singleton");
			}

			Instance = singleton;
			Type = singleton.GetType();
		}

		public Registration(Type type)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			if (!typeof(T).IsAssignableFrom(type))
			{
				throw new ArgumentException(type.FullName + " does not implement " + typeof(T).FullName, "type");
			}

			Type = type;
		}

		protected Registration()
		{
		}

		public Type DependencyType
		{
			get { return typeof(T); }
		}

		public Type Type { get; protected set; }

		public T Instance { get; protected set; }
	}
}
