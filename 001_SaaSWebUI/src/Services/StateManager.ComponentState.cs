/*
 * Loads one saved UI component state into a JSObject keyed by the state's name. Names that start
 * with the default search or default fields key are read under that key as owner instead of the
 * login id, so every user gets the same stored value. A missing option leaves the object empty.
 */
using DataLayer;
using SaaS.WebUI.LogHelper;

namespace SaaS.WebUI.Services
{
	public partial class StateManager
	{
		public static JSObject GetComponentState(ISessionContext context, string name)
		{
			var blocktimer = new LogHelperBlockTimer(context, "StateManager:GetComponentState");
			var data = new JSObject();

			var loginid = context.LoginID();
			if (name.StartsWith(DEFAULT_SEARCH_KEY))
			{
				loginid = DEFAULT_SEARCH_KEY;
			}
			else if (name.StartsWith(DEFAULT_FIELDS_KEY))
			{
				loginid = DEFAULT_FIELDS_KEY;
			}

			using (var connection = new Connection(context))
			{
				var value = UserOptionController.GetOption(connection, name, loginid);
				if (value != null)
				{
					data[name] = TryToTranslateStateItemData(name, value, context, connection);
				}
			}

			blocktimer.EndTimingAndWriteLog();
			return data;
		}
	}
}
