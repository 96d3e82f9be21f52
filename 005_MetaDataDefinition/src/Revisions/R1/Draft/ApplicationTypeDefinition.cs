/*
 * Immutable definition tying an application type to a mapping path and an SCSS template path. All
 * three are set once in the constructor and read through get-only properties.
 */
using HEAT.BrandingSettings.Enums;

namespace MetaDataDefinition.Revisions.R1.Draft
{
	public class ApplicationTypeDefinition
	{
		public ApplicationTypeDefinition(ApplicationType applicationType, string mappingPath, string scssTemplatePath)
		{
			ApplicationType = applicationType;
			MappingPath = mappingPath;
			ScssTemplatePath = scssTemplatePath;
		}

		public ApplicationType ApplicationType { get; }

		public string MappingPath { get; }

		public string ScssTemplatePath { get; }
	}
}
