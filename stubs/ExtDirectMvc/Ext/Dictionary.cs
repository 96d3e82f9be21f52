// Stands in for Ext.Dictionary of the Ext.Direct.Mvc library (a string-keyed property bag serialised as a JSON object).
using System;
using System.Collections.Generic;

namespace Ext
{
	[Serializable]
	public class Dictionary : Dictionary<string, object>
	{
		public Dictionary()
			: base(StringComparer.Ordinal)
		{
		}
	}
}
