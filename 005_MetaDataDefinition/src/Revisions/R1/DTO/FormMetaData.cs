/*
 * DTO subclass of form metadata. ToDTO returns a source that is already this exact type as is and
 * copies any other. FromDTO always copies through JSON, because a DTO never has the exact base
 * type.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class FormMetaData : R1.FormMetaData, IDTOMetaData
	{
		public static FormMetaData ToDTO(IFormMetaData metaData)
		{
			return DTOMetaDataMapper.Instance.Map<IFormMetaData, FormMetaData>(metaData);
		}

		public static R1.FormMetaData FromDTO(FormMetaData dto)
		{
			return DTOMetaDataMapper.Instance.Map<FormMetaData, R1.FormMetaData>(dto);
		}
	}
}
