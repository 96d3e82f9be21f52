/*
 * Field attribute that turns four booleans into a SecurityRight flag set. For example, (true,
 * false, true, false) gives View | Edit, and all false gives None.
 */
using System;

namespace DataLayer.Security.AccessRights
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
	public sealed class AccessRightSettingAttribute : Attribute
	{
		public AccessRightSettingAttribute(bool view, bool add, bool edit, bool delete)
		{
			RightSet = (view ? SecurityRight.View : SecurityRight.None)
				| (add ? SecurityRight.Add : SecurityRight.None)
				| (edit ? SecurityRight.Edit : SecurityRight.None)
				| (delete ? SecurityRight.Delete : SecurityRight.None);
		}

		public SecurityRight RightSet { get; private set; }
	}
}
