/*
 * Where attachment content is stored: a save type and, for file storage, a directory.
 */
using System;

namespace DataLayer
{
	[Serializable]
	public class AttachmentsConfiguration
	{
		public string SaveType { get; set; }

		public string SaveDirectory { get; set; }
	}
}
