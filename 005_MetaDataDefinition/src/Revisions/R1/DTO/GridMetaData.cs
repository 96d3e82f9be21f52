/*
 * Grid metadata in DTO form. ToDTO copies an IGridMetaData into this type unless it already is
 * one. FromDTO yields a new plain R1.GridMetaData through the JSON round trip.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class GridMetaData : R1.GridMetaData, IDTOMetaData
	{
		public static GridMetaData ToDTO(IGridMetaData metaData)
		{
			return DTOMetaDataMapper.Instance.Map<IGridMetaData, GridMetaData>(metaData);
		}

		public static R1.GridMetaData FromDTO(GridMetaData dto)
		{
			return DTOMetaDataMapper.Instance.Map<GridMetaData, R1.GridMetaData>(dto);
		}
	}
}
