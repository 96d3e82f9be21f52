/*
 * Search DTO. The mapper returns an instance already of this exact type unchanged and copies any
 * other. Converting back with FromDTO always makes a fresh R1.SearchMetaData through JSON.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class SearchMetaData : R1.SearchMetaData, IDTOMetaData
	{
		public static SearchMetaData ToDTO(ISearchMetaData metaData)
		{
			return DTOMetaDataMapper.Instance.Map<ISearchMetaData, SearchMetaData>(metaData);
		}

		public static R1.SearchMetaData FromDTO(SearchMetaData dto)
		{
			return DTOMetaDataMapper.Instance.Map<SearchMetaData, R1.SearchMetaData>(dto);
		}
	}
}
