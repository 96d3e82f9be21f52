// Stands in for dotless (LESS compiler) (no NuGet package here): dotless.Core.configuration.DotlessConfiguration.
using System;
using dotless.Core.Input;

namespace dotless.Core.configuration
{
	public class DotlessConfiguration
	{
		public DotlessConfiguration()
		{
			LessSource = typeof(FileReader);
			MinifyOutput = false;
			CacheEnabled = true;
		}

		public static DotlessConfiguration GetDefault()
		{
			return new DotlessConfiguration();
		}

		public bool Web { get; set; }

		public Type LessSource { get; set; }

		public Type Logger { get; set; }

		public bool CacheEnabled { get; set; }

		public bool MinifyOutput { get; set; }

		public bool DisableColorCompression { get; set; }
	}
}
