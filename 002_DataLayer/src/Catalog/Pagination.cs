/*
 * Holds paging input and the search result record count. PaginationStruct copies StartRow and
 * PageSize into a new struct on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace DataLayer.Catalog;

[DataContract]
public class Pagination
{
    [DataMember]
    public int StartRow { get; set; }
    [DataMember]
    public int PageSize { get; set; }
    /// <summary>
    /// Has no DataMember attribute, so data-contract serialization leaves it out.
    /// </summary>
    public List<Expression<Func<Record, DataValue>>> OrderBy { get; set; }
    [DataMember]
    public int SearchResultRecordCount { get; set; }

    public PaginationStruct? PaginationStruct
    {
        get { return new PaginationStruct { PaginationRowBegin = StartRow, PaginationNumberOfRows = PageSize }; }
    }
}
