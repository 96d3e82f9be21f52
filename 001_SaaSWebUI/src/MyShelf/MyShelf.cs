/*
 * Plain data classes that describe saved shelf items, request paging and results, and carry the
 * responses to fetch and delete calls. The result classes create their lists when built, so an
 * empty response still has a list to read.
 */
namespace SaaS.WebUI.MyShelf
{
    using System;
    using System.Collections.Generic;
    using DataLayer;

    public class MyShelfItem
    {
        public string RecId { get; set; }
        public string ShelfObjectCategory { get; set; }
        public string ShelfObjectId { get; set; }
        public ShelfObjectType ShelfObjectType { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public string CustomData { get; set; }
        public string Title { get; set; }
    }
    public class InsertInfo
    {
        public string TableRef { get; set; }

        public string Id { get; set; }
    }

    /// <summary>
    /// Holds optional date and anchor-id pairs for both directions, plus an optional page size. Any
    /// of them may be null.
    /// </summary>
    public class PagingInfo
    {
        public DateTime? BeforeDate { get; set; }

        public string BeforeAnchorId { get; set; }

        public DateTime? AfterDate { get; set; }

        public string AfterAnchorId { get; set; }

        public int? PageSize { get; set; }

        public bool Update { get; set; }
    }

    public class DeleteMyShelfItemResult
    {
        public bool Success;
        public string ErrorMessage;
        public string RecId;
    }

    /// <summary>
    /// Holds one page of items, with a flag for whether more data exists.
    /// </summary>
    public class GetMyShelfItemsResult
    {
        public List<MyShelfItem> data = new List<MyShelfItem>();
        public bool moreDataExist;
        public bool update;
    }

    public class GetMyShelfItemsByTypeResult
    {
        /// <summary>
        /// Holds one page result for each item type.
        /// </summary>
        public List<GetMyShelfItemsResult> types = new List<GetMyShelfItemsResult>();
    }
}
