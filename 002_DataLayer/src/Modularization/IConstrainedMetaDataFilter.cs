/*
 * Internal marker interface extending IMetaDataFilter with a contravariant metadata type
 * parameter; it adds no members.
 */
namespace DataLayer.Modularization
{
    internal interface IConstrainedMetaDataFilter<in TMetaData> : IMetaDataFilter
        where TMetaData : class
    {
    }
}
