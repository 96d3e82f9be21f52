/*
 * Validation list DTO. ToDTO maps an IValidationListDefinition to this subclass and leaves an
 * exact instance as is. FromDTO always returns a new R1.ValidationListDefinition deserialized from
 * the DTO's JSON, and null maps to null.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class ValidationListDefinition : R1.ValidationListDefinition, IDTOMetaData
	{
		public static ValidationListDefinition ToDTO(IValidationListDefinition metaData)
		{
			return DTOMetaDataMapper.Instance.Map<IValidationListDefinition, ValidationListDefinition>(metaData);
		}

		public static R1.ValidationListDefinition FromDTO(ValidationListDefinition dto)
		{
			return DTOMetaDataMapper.Instance.Map<ValidationListDefinition, R1.ValidationListDefinition>(dto);
		}
	}
}
