/*
 * Kinds of table annotation, numbered 0 (Audit) to 3 (Metadata).
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum TableAnnotationKind
	{
		Audit,
		CurrentUserOrganizationalUnit,
		HeatAuditHistory,
		Metadata
	}
}
