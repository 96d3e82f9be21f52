/*
 * Rule override DTO. ToDTO copies an IRuleOverrideMetaData into this type, or returns it unchanged
 * if it already is exactly this type. FromDTO returns a new base R1.RuleOverrideMetaData rebuilt
 * from JSON.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class RuleOverrideMetaData : R1.RuleOverrideMetaData, IDTOMetaData
	{
		public static RuleOverrideMetaData ToDTO(IRuleOverrideMetaData metaData)
		{
			return DTOMetaDataMapper.Instance.Map<IRuleOverrideMetaData, RuleOverrideMetaData>(metaData);
		}

		public static R1.RuleOverrideMetaData FromDTO(RuleOverrideMetaData dto)
		{
			return DTOMetaDataMapper.Instance.Map<RuleOverrideMetaData, R1.RuleOverrideMetaData>(dto);
		}
	}
}
