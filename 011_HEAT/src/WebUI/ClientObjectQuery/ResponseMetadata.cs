/*
 * Holds the columns, fields and sorters of a query response and a hash over them. Hash changes
 * only when UpdateHash is called, so after any edit it is stale until that call.
 */
using System.Collections.Generic;
using System.Linq;

namespace HEAT.WebUI.ClientObjectQuery
{
	public class ResponseMetadata
	{
		public List<ColumnMetadata> Columns { get; set; } = new List<ColumnMetadata>();

		public List<FieldMetadata> Fields { get; set; } = new List<FieldMetadata>();

		public List<Sorter> Sorters { get; set; } = new List<Sorter>();

		public bool OpenInNewTab { get; set; }

		public string TypeSelectorField { get; set; }

		public int PageSize { get; set; }

		public int Hash { get; set; }

		public void UpdateHash()
		{
			unchecked
			{
				// The hash starts at 17, and each value is added after multiplying by 31. Order
				// therefore counts: swapping two sorters usually changes the hash. The unchecked
				// block lets overflow wrap instead of throwing.
				var hash = 17;
				hash = hash * 31 + OpenInNewTab.GetHashCode();
				hash = hash * 31 + (TypeSelectorField ?? string.Empty).GetHashCode();
				hash = hash * 31 + PageSize;
				foreach (var field in Fields ?? Enumerable.Empty<FieldMetadata>())
				{
					hash = hash * 31 + (field.FieldName ?? string.Empty).GetHashCode();
					hash = hash * 31 + (field.FieldType ?? string.Empty).GetHashCode();
					hash = hash * 31 + (field.ModelName ?? string.Empty).GetHashCode();
				}
				// Only Index, FieldNameRef, Header, Width and Hidden enter the hash, so changing
				// only Renderer or Format leaves it unchanged.
				foreach (var column in Columns ?? Enumerable.Empty<ColumnMetadata>())
				{
					hash = hash * 31 + column.Index;
					hash = hash * 31 + (column.FieldNameRef ?? string.Empty).GetHashCode();
					hash = hash * 31 + (column.Header ?? string.Empty).GetHashCode();
					hash = hash * 31 + column.Width;
					hash = hash * 31 + column.Hidden.GetHashCode();
				}
				foreach (var sorter in Sorters ?? Enumerable.Empty<Sorter>())
				{
					hash = hash * 31 + (sorter.Field ?? string.Empty).GetHashCode();
					hash = hash * 31 + (sorter.Direction ?? string.Empty).GetHashCode();
				}
				Hash = hash;
			}
		}
	}
}
