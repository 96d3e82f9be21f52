/*
 * Serializable holder of a single flag, Upgraded, which is false until set.
 */
using System;

namespace DataLayer.Security
{
	[Serializable]
	public class MspUpgrade
	{
		public bool Upgraded { get; set; }
	}
}
