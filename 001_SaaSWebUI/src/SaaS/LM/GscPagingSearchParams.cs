/*
 * Serializable paging cursor with the same fields as the request; both more-records flags start
 * true and all counters start at zero.
 */
using System;

namespace SaaS.LM
{
	[Serializable]
	public class GscPagingSearchParams
	{
		public int CmdbStartRecord { get; set; }
		public int GscStartRecord { get; set; }
		public int CmdbLastRow { get; set; }
		public int GscLastRow { get; set; }
		public bool HasMoreCmdbRecords { get; set; } = true;
		public bool HasMoreGscRecords { get; set; } = true;
		public int CmdbSearchCount { get; set; }
		public int GscSearchCount { get; set; }
	}
}
