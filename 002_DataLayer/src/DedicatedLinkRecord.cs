/*
 * Holds a source and target ID pair as database fields, filled in given or swapped order.
 */
using MetaDataDefinition.Attributes;

namespace DataLayer
{
    public class DedicatedLinkRecord
    {
        [DBField]
        public string SourceID;

        [DBField]
        public string TargetID;

        public void Assign(bool bNormal, string normalSourceID, string normalTargetID)
        {
            // With bNormal false the pair is swapped: Assign(false, "A", "B") gives SourceID "B"
            // and TargetID "A".
            SourceID = bNormal ? normalSourceID : normalTargetID;
            TargetID = bNormal ? normalTargetID : normalSourceID;
        }
    }
}
