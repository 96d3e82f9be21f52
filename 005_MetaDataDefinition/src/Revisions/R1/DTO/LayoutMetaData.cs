/*
 * Layout DTO. ToDTO maps any ILayoutMetaData here, reusing an instance of exactly this type.
 * FromDTO serializes and deserializes into a fresh base R1.LayoutMetaData, since the runtime types
 * differ.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class LayoutMetaData : R1.LayoutMetaData, IDTOMetaData
	{
		public static LayoutMetaData ToDTO(ILayoutMetaData metaData)
		{
			return DTOMetaDataMapper.Instance.Map<ILayoutMetaData, LayoutMetaData>(metaData);
		}

		public static R1.LayoutMetaData FromDTO(LayoutMetaData dto)
		{
			return DTOMetaDataMapper.Instance.Map<LayoutMetaData, R1.LayoutMetaData>(dto);
		}
	}
}
