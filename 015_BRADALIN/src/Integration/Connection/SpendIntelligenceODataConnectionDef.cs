/*
 * Serializable ODataConnectionDef subtype with no members added to it.
 */
using System;

namespace BRADALIN.Integration.Connection
{
	[Serializable]
	public class SpendIntelligenceODataConnectionDef : ODataConnectionDef
	{
	}
}
