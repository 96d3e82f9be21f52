/*
 * Paging query callbacks: one takes the response, one an error message.
 */
using DataLayer;


namespace SaaS.LM
{
	public delegate void PagingQueryResultAction(IPagingQueryResponse pagingResponse);
	public delegate void PagingQueryErrorAction(string errorMessage);
}
