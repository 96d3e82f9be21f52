/*
 * Builds SQL for a dashboard query copied from another Query: a records common table, plus a
 * group-by table when grouping applies, and, when Top is set, a row-number range over a paging
 * list.
 */
using System.Linq;

namespace DataLayer
{
    public class DashboardQuery : Query
    {
        private int _pageSize = 1;


        public DashboardQuery(Query query) : base(query, query.ObjectTableMap)
        {
        }

        private bool IsAggregationQuery
        {
            get { return GroupBys.Count() > 0; }
        }
        
        private bool IsOrderByQuery
        {
            get { return OrderBys.Count() > 0; }
        }

        public override void BuildSQL(SQLBuilder builder)
        {
            ValidateSQL();
            CollectAliases(builder);

            // Top is moved into Pagination and _pageSize and then cleared, so a second BuildSQL on
            // the same instance takes the else branch. E.g. Top 10 ends in BETWEEN 1 AND 10.
            if (Top != null)
            {
                Pagination = new PaginationStruct { PaginationRowBegin = 1, PaginationNumberOfRows = (int)Top};
                _pageSize = (int)Top;
                Top = null;
                var tableText = AddCommonTableRecords(builder);
                // When grouping produces a common table, it replaces the records table as the
                // source.
                var aggTableText = AddCommonTableGroupBy(builder, tableText);
                if (aggTableText != null)
                {
                    tableText = aggTableText;
                }

                AddDashboardPagingList(builder, tableText);


                builder.AddText(new SQLText("SELECT * FROM _paginglist WHERE _rownumber BETWEEN 1 AND " + _pageSize));

            }

            else
            {
                var tableText = AddCommonTableRecords(builder);
                var aggTableText = AddCommonTableGroupBy(builder, tableText);
                if (aggTableText != null)
                {
                    tableText = aggTableText;
                }

                builder.AddText(new SQLText("SELECT * FROM " + tableText));
                if (IsOrderByQuery)
                {
                    AddOrderBys(builder);
                }
            }
        }
    }
}
