using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class CalendarMetaData : IMetaData, ICalendarMetaData, ICalendarMetaDataBrief
	{
		public string Id { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }
		public string CalendarName { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public string TableRef { get; set; }
		public string MainFieldRef { get; set; }
		public string StartDateFieldRef { get; set; }
		public string EndDateFieldRef { get; set; }
		public string TitleText { get; set; }
		public string HeaderText { get; set; }
		public string Body { get; set; }
		public bool IsInChangeControl { get; set; }
		public bool IsBradalinOwned { get; set; }
		public List<ExpressionMetaData> Expressions { get; set; }
		public List<string> FilterFieldRefs { get; set; }

		IReadOnlyList<IExpressionMetaData> ICalendarMetaData.Expressions => Expressions;
		IReadOnlyList<string> ICalendarMetaData.FilterFieldRefs => FilterFieldRefs;

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
