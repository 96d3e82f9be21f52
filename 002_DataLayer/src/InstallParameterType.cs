/*
 * Lists the value types an install parameter can have: Int32 or String.
 */
using System;

namespace DataLayer
{
	public enum InstallParameterType
	{
		Int32,
		String,
	}
}
