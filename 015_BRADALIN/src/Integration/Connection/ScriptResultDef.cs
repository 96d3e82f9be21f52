/*
 * Holds a script's result text and any exception it raised.
 */
using System;

namespace BRADALIN.Integration.Connection
{
	[Serializable]
	public class ScriptResultDef
	{
		public string Result { get; set; }

		public Exception Exception { get; set; }
	}
}
