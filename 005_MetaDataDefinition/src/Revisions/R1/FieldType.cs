/*
 * Flag set describing a field's kind. Members use bits 0 to 30 and combine with |, so Link |
 * ToMany is 1 + 8 = 9.
 */
using System;

namespace MetaDataDefinition.Revisions.R1
{
	[Flags]
	public enum FieldType
	{
		/// <summary>
		/// Zero means no bits are set, so HasFlag(Normal) is true for every value; compare with ==
		/// to detect it.
		/// </summary>
		Normal = 0,
		Link = 1 << 0,
		ObjectLink = 1 << 1,
		ToOne = 1 << 2,
		ToMany = 1 << 3,
		RelatedField = 1 << 4,
		RelatedLink = 1 << 5,
		LinkField = 1 << 6,
		ValidatedDynamicLink = 1 << 7,
		ForeignKey = 1 << 8,
		ReferenceList = 1 << 9,
		Computed = 1 << 10,
		Memo = 1 << 11,
		DocContent = 1 << 12,
		ImageIcon = 1 << 13,
		StatusFlag = 1 << 14,
		Char = 1 << 15,
		Integer = 1 << 16,
		String = 1 << 17,
		ValidatedField = 1 << 18,
		Simple = 1 << 19,
		ComplexField = 1 << 20,
		Enum = 1 << 21,
		Single = 1 << 22,
		AutoGen = 1 << 23,
		Boolean = 1 << 24,
		Character = 1 << 25,
		Collection = 1 << 26,
		Default = 1 << 27,
		FreeTextField = 1 << 28,
		RecId = 1 << 29,
		Derived = 1 << 30
	}
}
