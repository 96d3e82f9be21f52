/*
 * Supplies tree metadata, either as TreeMetaData or as a read-only container.
 */
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI
{
	public interface ITreeViewProvider
	{
		TreeMetaData GetTreeMetadata();

		MetaDataDefinition.Revisions.R1.ReadOnly.ITreeContainer GetTreeMetaDataAsContainer();
	}
}
