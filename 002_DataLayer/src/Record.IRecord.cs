/*
 * Explicit IRecord implementation that forwards to Record's own of and tf.
 */
namespace DataLayer
{
    public partial class Record : IRecord
    {
        ObjectRecord IRecord.of => of;

        TableRecord IRecord.tf => tf;
    }
}
