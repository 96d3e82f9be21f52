/*
 * Serializable wrapper around one server host name string.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class ActiveServer
	{
		public string HostName { get; set; }
	}
}
