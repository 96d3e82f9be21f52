/*
 * File connection settings on top of ConnectionDef; every added property is a string, so
 * SetAttribute can set each one by name.
 */
using System;

namespace BrideRa.Integration.Adapter.Configuration
{
	[Serializable]
	public class FileAdapterConnectionDef : ConnectionDef
	{
		public string LocalFilePath { get; set; }

		public string FilePath { get; set; }

		public string FileName { get; set; }

		public string FileType { get; set; }

		public string Protocol { get; set; }

		public string BypassDownload { get; set; }
	}
}
