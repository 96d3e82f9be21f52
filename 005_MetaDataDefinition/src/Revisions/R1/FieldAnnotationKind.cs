/*
 * Kinds of annotation a field can carry: sixteen members numbered from zero in declaration order,
 * so reordering them changes their numeric values.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum FieldAnnotationKind
	{
		EmailHref,
		GetMail,
		GetPhone,
		HyperlinkURL,
		OwnerClient,
		OwnerOrgUnit,
		Team,
		TelefonNumber,
		Url,
		CloudUserBusinessObjectId,
		UserBusinessObjectDisplayName,
		UserBusinessObject,
		Email,
		TypeReference,
		ConversionTarget,
		ConversionSource
	}
}
