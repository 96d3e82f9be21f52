namespace DataLayer.Html.Parser
{
    /// <summary>
    /// Specifies the outcome of the TagParser
    /// </summary>
    public enum TagType
    {
        /// <summary>
        /// Opening is 0, so an unassigned TagType reads as Opening.
        /// </summary>
        Opening
        , Closing
    }
}
