/*
 * Row type whose RecId and Name properties ObjectMap fills from the workspace data table.
 */
namespace DataLayer.MetaData.ReverseIndex
{
    public class CachedWorkspaceData
    {
        public static readonly CachedDataObjectMap ObjectMap = new CachedDataObjectMap("Bradalin_data_workspace");

        public string RecId { get; set; }
        public string Name { get; set; }
    }
}
