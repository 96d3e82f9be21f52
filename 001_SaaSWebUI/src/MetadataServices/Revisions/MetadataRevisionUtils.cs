/*
 * Builds typed metadata instances for update handlers. One method reads the stored object named by
 * the patch's FRS_ID, and the other applies the patch XML to that object to give a new one.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices.Revisions
{
	public static class MetadataRevisionUtils
	{
		public static TMetadata GetPatchedInstance<TMetadata>(
			TMetadata oldInstance,
			XElement patchXml,
			ISessionContext sessionContext) where TMetadata : class, IMetaData, IReadOnlyMetaData
		{
			// The patch is applied in standardized XML form, so the old instance is converted to
			// XML, patched and converted back into a separate native object.
			var standardizedDefinition = MetadataStandardizer.NativeToStandard(oldInstance);

			var standardizedPatchInstance = MetadataExtensions.Patch(standardizedDefinition, patchXml, new List<string>());

			var instance = (TMetadata)MetadataStandardizer.StandardToNative(standardizedPatchInstance, sessionContext);

			return instance;
		}

		public static TMetadata GetDatabaseInstance<TMetadata>(XElement xml, ISessionContext sessionContext) where TMetadata : class, IMetaData, IReadOnlyMetaData
		{
			var instanceId = xml.Attribute("FRS_ID")?.Value;
			var instance = default(TMetadata);
			// A missing or empty FRS_ID returns null without any lookup.
			if (!string.IsNullOrEmpty(instanceId))
			{
				instance = Meta.Writable.Get<TMetadata>(instanceId, sessionContext);
			}

			return instance;
		}
	}
}
