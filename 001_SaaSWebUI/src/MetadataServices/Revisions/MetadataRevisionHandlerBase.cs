/*
 * Base class for revision upgrade handlers. The sealed public entry points filter each upgrade
 * request, turn its XML into typed metadata and hand it to the subclass's typed HandleInsert or
 * HandleUpdate. Inserts are parsed straight from the XML. Updates load the stored object by FRS_ID
 * and apply the patch, so the subclass receives both the old and the patched instance.
 */
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices.Revisions
{
	public abstract class MetadataRevisionHandlerBase<TMetadata> : MetedataVersionUpgradeHandler where TMetadata : class, IMetaData, IReadOnlyMetaData
	{
		private readonly int dbRevision;

		protected MetadataRevisionHandlerBase(int dbRevision)
		{
			this.dbRevision = dbRevision;
		}

		public sealed override void HandleInsert(MetedataVersionUpgradeParam param)
		{
			if (CheckParam(param))
			{
				var instance = (TMetadata)param.Xml.StandardToNative(param.SessionContext);
				HandleInsert(param.Xml, instance, param.SessionContext);
			}
		}

		protected abstract void HandleInsert(XElement xml, TMetadata instance, ISessionContext sessionContext);

		public sealed override void HandleUpdate(MetedataVersionUpgradeParam param)
		{
			if (CheckParam(param))
			{
				var oldInstance = MetadataRevisionUtils.GetDatabaseInstance<TMetadata>(param.Xml, param.SessionContext);
				var patchedInstance = MetadataRevisionUtils.GetPatchedInstance(oldInstance, param.Xml, param.SessionContext);
				HandleUpdate(param.Xml, oldInstance, patchedInstance, param.SessionContext);
			}
		}

		protected abstract void HandleUpdate(XElement xml, TMetadata oldInstance, TMetadata patchedInstance, ISessionContext sessionContext);

		private bool CheckParam(MetedataVersionUpgradeParam param)
		{
			// The handler runs only when the database revision is at or below its own. For
			// example, a 636 handler runs for revision 600 or 636 but not for 640.
			if (param.DbRevision > this.dbRevision)
			{
				return false;
			}

			var clrType = param.Xml.Attribute("CLR_Type")?.Value;

			// CLR_Type must equal the metadata type's full name exactly; a missing attribute gives
			// false.
			return typeof(TMetadata).FullName.Equals(clrType);
		}
	}
}
