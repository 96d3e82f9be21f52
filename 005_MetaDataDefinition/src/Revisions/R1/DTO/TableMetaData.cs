/*
 * Table DTO. ToDTO gives an ITableMetaData this subclass's type, copying when needed. FromDTO
 * rebuilds a plain R1.TableMetaData from the DTO's JSON.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class TableMetaData : R1.TableMetaData, IDTOMetaData
	{
		public static TableMetaData ToDTO(ITableMetaData metaData)
		{
			return DTOMetaDataMapper.Instance.Map<ITableMetaData, TableMetaData>(metaData);
		}

		public static R1.TableMetaData FromDTO(TableMetaData dto)
		{
			return DTOMetaDataMapper.Instance.Map<TableMetaData, R1.TableMetaData>(dto);
		}
	}
}
