/*
 * Numbers the fields of a toolbar item from Kind 0 to ShortcutKey 17; inserting a name shifts
 * every later value.
 */
namespace SaaS.WebUI
{
	public partial class ObjectToolbarItemDef
	{
		public enum Ordinal
		{
			Kind = 0,
			Text,
			ActionId,
			ItemId,
			ActionType,
			Parameter1,
			Expression1,
			Command,
			Parameter2,
			Icon,
			Expression2,
			ToolTip,
			UseCustomText,
			HideText,
			HideIcon,
			Private,
			Disabled,
			ShortcutKey
		}
	}
}
