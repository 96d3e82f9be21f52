namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	/// <summary>
	/// A node of a tree definition: a container whose children are produced by a tree query.
	/// </summary>
	public interface ITreeNode
	{
		bool LazyLoad { get; }
	}
}
