/*
 * Outcome of an upsert: nothing written, a row inserted, or a row updated.
 */
namespace SaaS.WebUI
{
	public enum InsertOrUpdateResult
	{
		Nothing,
		Insert,
		Update
	}
}
