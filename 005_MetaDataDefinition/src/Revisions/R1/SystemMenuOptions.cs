/*
 * Six flags that turn system menu entries on, each false unless set: password change, two chat
 * modes, profile, help and logout.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class SystemMenuOptions
	{
		public bool EnableChangePassword { get; set; }
		public bool EnableChatAsAnalyst { get; set; }
		public bool EnableChatAsUser { get; set; }
		public bool EnableEditProfile { get; set; }
		public bool EnableHelp { get; set; }
		public bool EnableLogout { get; set; }
	}
}
