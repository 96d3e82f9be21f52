/*
 * Serializable ConnectionDef subtype that adds no members; its type alone distinguishes it.
 */
using System;
using BrideRa.Integration.Adapter.Configuration;

namespace BRADALIN.Integration.Connection
{
	[Serializable]
	public class BRADALINConnectionDef : ConnectionDef
	{
	}
}
