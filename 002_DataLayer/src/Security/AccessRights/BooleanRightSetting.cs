/*
 * Single-flag right setting: defaults are masked to Allow so any other bit is dropped, EnableAll
 * sets Allow, and IsDefault compares the current value with the default.
 */
namespace DataLayer.Security.AccessRights
{
	public class BooleanRightSetting : ModuleRightDefinition
	{
		public BooleanRightSetting()
		{
		}

		public BooleanRightSetting(ModuleRightDefinitionAttribute defaults)
			: base(defaults)
		{
		}

		public override void ApplyDefaultValue(SecurityRight defaults)
		{
			base.ApplyDefaultValue(defaults & SecurityRight.Allow);
		}

		public override bool IsDefault()
		{
			return CombinedValue == DefaultValue;
		}

		public override void EnableAll()
		{
			CombinedValue = SecurityRight.Allow;
		}
	}
}
