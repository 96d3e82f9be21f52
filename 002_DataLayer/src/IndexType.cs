namespace DataLayer
{
	/// <summary>
	/// Represents SQL index types.
	/// </summary>
	public enum IndexType
	{
		Clustered,
		Nonclustered,
		Unsupported
	}
}
