/*
 * Holds a view part's status, optional sync status and last sync time; Clone makes a shallow copy.
 */
namespace DataLayer.MaterializedViews
{
    public class ViewPartSyncData : System.ICloneable
    {
        public ViewPartStatus ViewPartStatus { get; set; }
        public ViewPartSyncStatus? ViewPartSyncStatus { get; set; }
        public System.DateTime? LastSynchronized { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
