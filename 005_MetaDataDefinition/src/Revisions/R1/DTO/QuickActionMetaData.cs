/*
 * Quick action DTO. Both directions go through the shared mapper. A null source gives null, and
 * FromDTO always builds a new base R1.QuickActionMetaData from JSON, because the DTO's runtime
 * type is the subclass.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class QuickActionMetaData : R1.QuickActionMetaData, IDTOMetaData
	{
		public static QuickActionMetaData ToDTO(IQuickActionMetaData metaData)
		{
			return DTOMetaDataMapper.Instance.Map<IQuickActionMetaData, QuickActionMetaData>(metaData);
		}

		public static R1.QuickActionMetaData FromDTO(QuickActionMetaData dto)
		{
			return DTOMetaDataMapper.Instance.Map<QuickActionMetaData, R1.QuickActionMetaData>(dto);
		}
	}
}
