using System;

namespace MetaDataDefinition.Revisions.R1
{
	[Flags]
	public enum Permissions
	{
		None = 0,
		Create = 1 << 0,
		Delete = 1 << 1,
		Edit = 1 << 2,
		Editable = 1 << 3,
		EveryOne = 1 << 4,
		Modify = 1 << 5,
		Read = 1 << 6,
		ShowInAdministration = 1 << 7,
		View = 1 << 8,
		AllOps = Create | Delete | Edit | Editable | EveryOne | Modify | Read | ShowInAdministration | View,
		R = 1 << 9,
		// the owner marks of a business object made in the designer (BoMetadataController): its maker may do every operation
		Super_Administrator = AllOps | 1 << 10,
		Administrator = AllOps | 1 << 11
	}
}
