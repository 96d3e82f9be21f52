/*
 * Static holder whose nested SystemTableNames class gives string constants for four table names,
 * so callers refer to them by symbol.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public static class ExpressionEvaluation
	{
		public static class SystemTableNames
		{
			public const string QuickActions = "Frs_def_quick_actions";
			public const string Forms = "Bradalin_def_forms";
			public const string SystemSettings = "Bradalin_SystemSetting";
			public const string UserOptions = "UserOptions";
		}
	}
}
