/*
 * Data contract for one paged catalog query: the catalog type, pagination and search conditions,
 * plus paired Cmdb and Gsc cursor fields, each with start record, last row, more-records flag and
 * search count, so paging can resume across calls. The cursor fields match those of
 * GscPagingSearchParams.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DataLayer.Catalog;

namespace SaaS.LM
{
	[DataContract]
	public class CatalogPagingQueryRequest
	{
		[DataMember]
		public CatalogObject.Type Type { get; set; }
		[DataMember]
		public Pagination Pagination { get; set; }
		[DataMember]
		public List<GscSearchCondition> GscSearchConditions { get; set; }
		[DataMember]
		public int CmdbStartRecord { get; set; }
		[DataMember]
		public int GscStartRecord { get; set; }
		[DataMember]
		public int CmdbLastRow { get; set; }
		[DataMember]
		public int GscLastRow { get; set; }
		[DataMember]
		public bool HasMoreCmdbRecords { get; set; }
		[DataMember]
		public bool HasMoreGscRecords { get; set; }
		[DataMember]
		public int CmdbSearchCount { get; set; }
		[DataMember]
		public int GscSearchCount { get; set; }
	}
}
