/*
 * Right setting that accepts only the View, Add, Edit and Delete flags. Defaults are masked to
 * those four, EnableAll grants all four, and IsDefault compares the current value with the
 * default.
 */
namespace DataLayer.Security.AccessRights
{
	public class AccessRightSetting : ModuleRightDefinition
	{
		private const SecurityRight AllAccess = SecurityRight.View | SecurityRight.Add | SecurityRight.Edit | SecurityRight.Delete;

		public AccessRightSetting()
		{
		}

		public AccessRightSetting(ModuleRightDefinitionAttribute defaults)
			: base(defaults)
		{
		}

		public override void ApplyDefaultValue(SecurityRight defaults)
		{
			base.ApplyDefaultValue(defaults & AllAccess);
		}

		public override bool IsDefault()
		{
			return CombinedValue == DefaultValue;
		}

		public override void EnableAll()
		{
			CombinedValue = AllAccess;
		}
	}
}
