/*
 * Declares the checks run when metadata is saved. They cover references to removed fields and
 * relationships in related tables, to stored expressions, values and prompts, and metadata refs in
 * saved items. Some checks report their outcome as a SyncResult.
 */
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.DbMaintenance.DBMaintain;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public interface IValidateOnSave2
    {
        void CheckReferencesInRelatedTables(ITableMetaData tableMeta, HashSet<string> removedFields, Dictionary<string, string> removedRelationships);

        SyncResult CheckForStoredExpressionReferences(IStoredExpressionMetaData storedExpression);

        SyncResult CheckForStoredValueReferences(string storedValueName);

        void CheckMetadataRefs(Dictionary<string, SaveDataItem> data);

        SyncResult CheckForStoredPromptReferences(string storedPromptName);
    }
}
