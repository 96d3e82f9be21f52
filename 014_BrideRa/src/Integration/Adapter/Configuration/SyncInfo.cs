/*
 * Batch caps the rows read per GetAssetXML call; it defaults to 1, and zero or less means no cap.
 */
using System;

namespace BrideRa.Integration.Adapter.Configuration
{
	[Serializable]
	public class SyncInfo
	{
		public int Batch { get; set; } = 1;
	}
}
