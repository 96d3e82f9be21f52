/// <summary>
/// Immutable generic pair of a style name and its grids, both set once by the constructor.
/// </summary>
public sealed class StyleGrids<TStyleName, TGrids>
{
	public StyleGrids(TStyleName styleName, TGrids grids)
	{
		StyleName = styleName;
		Grids = grids;
	}

	public TStyleName StyleName { get; }

	public TGrids Grids { get; }
}
