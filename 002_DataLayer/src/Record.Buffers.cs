namespace DataLayer
{
    public partial class Record
    {
        /// <summary>
        /// The values by query field name; the same view as <see cref="tf"/>.
        /// </summary>
        public TableRecord Buffers => tf;
    }
}
