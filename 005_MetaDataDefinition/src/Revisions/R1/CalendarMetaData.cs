/*
 * Calendar view metadata keyed on CalendarName, which Id reads and writes. The class serves both
 * ICalendarMetaData and ICalendarMetaDataBrief. Its expression and filter lists start empty and
 * are returned to readers as the same lists.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_calendar", "CalendarName")]
	public class CalendarMetaData : IMetaData, ICalendarMetaData, ICalendarMetaDataBrief
	{
		public string Id
		{
			get { return CalendarName; }
			set { CalendarName = value; }
		}
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }
		/// <summary>
		/// The Id mark makes CalendarName the only member that IdAttribute.GetIdMembers finds on
		/// this class.
		/// </summary>
		[Id, DBField(DataType = DBDataType.NVarChar)]
		public string CalendarName { get; set; }
		public string DisplayName { get; set; }
		public string Description { get; set; }
		[DBField(DataType = DBDataType.NVarChar)]
		public string TableRef { get; set; }
		public string MainFieldRef { get; set; }
		public string StartDateFieldRef { get; set; }
		public string EndDateFieldRef { get; set; }
		public string TitleText { get; set; }
		public string HeaderText { get; set; }
		public string Body { get; set; }
		public bool IsInChangeControl { get; set; }
		public bool IsBradalinOwned { get; set; }
		public List<ExpressionMetaData> Expressions { get; set; } = new List<ExpressionMetaData>();
		public List<string> FilterFieldRefs { get; set; } = new List<string>();

		IReadOnlyList<IExpressionMetaData> ICalendarMetaData.Expressions => Expressions;
		IReadOnlyList<string> ICalendarMetaData.FilterFieldRefs => FilterFieldRefs;

		/// <summary>
		/// The shallow clone shares both lists with the original, so adding to a list through one
		/// adds it to the other.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
