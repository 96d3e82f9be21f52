/*
 * Holds one settable boolean, IsPopulated, initialised from the constructor argument.
 */
namespace DataLayer.MetaData.ReverseIndex
{
    public class MRIPopulatedResult
    {
        public bool IsPopulated { get; set; }

        public MRIPopulatedResult(bool b)
        {
            IsPopulated = b;
        }
    }
}
