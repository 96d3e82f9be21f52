/*
 * Rule DTO. ToDTO turns an IRuleMetaData into this subclass, copying it unless it already is one.
 * FromDTO produces a separate plain R1.RuleMetaData via JSON.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1.DTO
{
	public class RuleMetaData : R1.RuleMetaData, IDTOMetaData
	{
		public static RuleMetaData ToDTO(IRuleMetaData metaData)
		{
			return DTOMetaDataMapper.Instance.Map<IRuleMetaData, RuleMetaData>(metaData);
		}

		public static R1.RuleMetaData FromDTO(RuleMetaData dto)
		{
			return DTOMetaDataMapper.Instance.Map<RuleMetaData, R1.RuleMetaData>(dto);
		}
	}
}
