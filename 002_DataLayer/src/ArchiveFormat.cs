/*
 * Pairs a record id string with a thread-safe dictionary of named, untyped values.
 */
using System.Collections.Concurrent;

namespace DataLayer
{
	public class ArchiveFormat
	{
		public string RecId;

		public ConcurrentDictionary<string, object> data;
	}
}
