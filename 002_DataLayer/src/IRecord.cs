/*
 * Contract for a result row, with an indexer that returns a DataValue by query field name.
 */
namespace DataLayer
{
    public interface IRecord
    {
        ObjectRecord of { get; }

        TableRecord tf { get; }

        DataValue this[string queryFieldName] { get; }
    }
}
