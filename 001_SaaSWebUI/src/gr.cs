public sealed class gr<TStyleName, TGrids>
{
	public gr(TStyleName styleName, TGrids grids)
	{
		StyleName = styleName;
		Grids = grids;
	}

	public TStyleName StyleName { get; }

	public TGrids Grids { get; }
}
