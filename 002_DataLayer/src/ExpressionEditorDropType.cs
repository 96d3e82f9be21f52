namespace DataLayer
{
    /// <summary>
    /// Expression text areas can be dropped for different sorts of references.
    /// </summary>
    public enum ExpressionEditorDropType
    {
        AsIs = 1,
        AsFunction = 2,
    }
}
