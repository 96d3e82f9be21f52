/*
 * Bit flags for session privileges. Each value is a distinct power of two up to 512, so the flags
 * can be combined.
 */
using System;

namespace DataLayer
{
	[Flags]
	public enum SessionPerks
	{
		None = 0,
		Administrator = 1,
		SuperAdmin = 2,
		ChangeLogBrowsing = 4,
		ExtendedSchemaAccess = 8,
		InitialSetup = 16,
		SkipTypeCheck = 32,
		AdminTool = 64,
		SecAdmin = 128,
		FrsAdmin = 256,
		BradalinAdministrator = 512
	}
}
