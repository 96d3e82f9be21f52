/*
 * Runs a query over the row window given by start and limit.
 */
namespace HEAT.WebUI.ClientObjectQuery
{
	public interface IClientObjectQuery
	{
		Response Run(Query query, int start, int limit);
	}
}
