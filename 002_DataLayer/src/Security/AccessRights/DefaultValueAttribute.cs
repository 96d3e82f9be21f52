/*
 * Field attribute that stores a SecurityRight set exactly as given, without masking it to any
 * subset of flags.
 */
using System;

namespace DataLayer.Security.AccessRights
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
	public sealed class DefaultValueAttribute : Attribute
	{
		public DefaultValueAttribute(SecurityRight rightSet)
		{
			RightSet = rightSet;
		}

		public SecurityRight RightSet { get; private set; }
	}
}
