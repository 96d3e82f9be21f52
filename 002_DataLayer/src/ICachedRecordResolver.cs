using System.Collections.Generic;

namespace DataLayer
{
    /// <summary>
    /// Caches objects by their IDs (table refs can be inferred from them).
    /// </summary>
    public interface ICachedRecordResolver
    {
        /// <summary>
        /// Returns the record cached by its ID.
        /// </summary>
        /// <param name="recId">The record ID.</param>
        /// <returns>A resolver </returns>
        IFieldResolver GetRecord(string recId);

        /// <summary>
        /// Obtains the record IDs for a table fragment. Uses the data read from
        /// sqlite by default.
        /// </summary>
        /// <param name="tableRef">The immediate table reference.</param>
        /// <returns>Active record IDs in the context of the <paramref name="tableRef"/>.</returns>
        IEnumerable<string> GetActiveRecordIds(string tableRef);

        /// <summary>
        /// Gets a record ID by the field value.
        /// </summary>
        /// <param name="fieldName">An encoded name of the field.</param>
        /// <param name="value">The value to search for.</param>
        /// <returns>Record IDs of the records whose field has such value.</returns>
        IEnumerable<string> GetIdsByValue(string fieldName, object value);

        /// <summary>
        /// Checks whether the record has been deleted.
        /// </summary>
        /// <param name="recId">The record ID.</param>
        /// <returns>True if the record has been deleted and therefore cannot be used in expression evaluation.</returns>
        bool IsDeleted(string recId);

        /// <summary>
        /// Checks whether the record has been linked/unlinked to/from the other record.
        /// Detects unlinked objects through linking/unlinking records in AUDITING.
        /// </summary>
        /// <param name="recId">The record ID.</param>
        /// <param name="otherId">The record ID the record is paired with.</param>
        /// <returns>True if the record is unlinked from the other record, false otherwise.</returns>
        bool IsUnlinked(string recId, string otherId);

        /// <summary>
        /// Checks whether the record is a child of a <paramref name="masterObject"/>.
        /// Dealing with base objects.
        /// </summary>
        /// <param name="recId">The record ID.</param>
        /// <param name="masterObject">Master and child relationship info.</param>
        /// <returns>True if the record is a child of a <paramref name="masterObject"/>.</returns>
        bool IsChild(string recId, DependentInfo masterObject);
    }
}
