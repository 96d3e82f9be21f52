/*
 * Exposes a nullable permissions value, so any implementer can be checked for permissions in the
 * same way.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IPermission
	{
		Permissions? Permissions { get; }
	}
}
