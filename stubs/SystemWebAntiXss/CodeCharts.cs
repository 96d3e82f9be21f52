// Stand-in for the code-chart flags of .NET Framework's System.Web AntiXss encoder, which Mono's System.Web lacks.
using System;

namespace System.Web.Security.AntiXss
{
	[Flags]
	public enum LowerCodeCharts
	{
		None = 0,
		BasicLatin = 1,
		C1ControlsAndLatin1Supplement = 2,
		LatinExtendedA = 4,
		LatinExtendedB = 8,
		IpaExtensions = 16,
		SpacingModifierLetters = 32,
		CombiningDiacriticalMarks = 64,
		Cyrillic = 256,
		CyrillicSupplement = 512
	}

	/// <summary>
	/// These three enums declare only None here, while the library's enums name many charts.
	/// </summary>
	[Flags]
	public enum LowerMidCodeCharts
	{
		None = 0
	}

	[Flags]
	public enum MidCodeCharts
	{
		None = 0
	}

	[Flags]
	public enum UpperMidCodeCharts
	{
		None = 0,
		CyrillicExtendedA = 1,
		CjkRadicalsSupplement = 4,
		CjkSymbolsAndPunctuation = 16,
		Hiragana = 32,
		Katakana = 64,
		KatakanaPhoneticExtensions = 4096,
		CjkUnifiedIdeographs = 65536,
		CyrillicExtendedB = 1048576,
		ModifierToneLetters = 4194304,
		LatinExtendedD = 8388608
	}

	[Flags]
	public enum UpperCodeCharts
	{
		None = 0
	}
}
