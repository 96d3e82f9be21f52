/*
 * Field attribute that maps one boolean to a right set: true gives SecurityRight.Allow, false
 * gives None.
 */
using System;

namespace DataLayer.Security.AccessRights
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
	public sealed class BooleanRightSettingAttribute : Attribute
	{
		public BooleanRightSettingAttribute(bool allow)
		{
			RightSet = allow ? SecurityRight.Allow : SecurityRight.None;
		}

		public SecurityRight RightSet { get; private set; }
	}
}
