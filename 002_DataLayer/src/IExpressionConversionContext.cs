using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    /// <summary>
    /// The ExpressionConversion context in DataLayer.
    /// </summary>
    public interface IExpressionConversionContext
    {
        /// <summary>
        /// Gets the requested field meta from configuration caching
        /// </summary>
        /// <param name="tableKey">table mark</param>
        /// <param name="fieldRef">field reference</param>
        /// <returns>field meta</returns>
        IFieldMetaData GetFieldMeta(string tableKey, string fieldRef);
    }
}
