/*
 * Bit-flag access rights with many alias names. RowFull is 15 (View, Create, Update, Delete) and
 * ColumnFull is 5 (View, Update). All is 127, which leaves out NotDeletable (128).
 */
using System;

namespace DataLayer
{
	[Flags]
	public enum SecurityRight
	{
		None = 0,
		notSet = 0,
		View = 1,
		Read = View,
		CanView = View,
		ViewAccess = View,
		Allow = View,
		Run = View,
		Execute = View,
		Create = 2,
		Add = Create,
		InsertOnly = Create,
		Update = 4,
		Write = Update,
		Modify = Update,
		Edit = Update,
		Change = Update,
		Delete = 8,
		Purge = 16,
		MoveState = 32,
		EditInFinalState = 64,
		NotDeletable = 128,
		RowFull = View | Create | Update | Delete,
		ColumnFull = View | Update,
		All = View | Create | Update | Delete | Purge | MoveState | EditInFinalState
	}
}
