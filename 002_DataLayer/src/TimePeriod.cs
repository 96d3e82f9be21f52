/*
 * Holds a start and end with start kept strictly before end. The defaults are DateTime.MinValue
 * and MaxValue, so any first assignment passes. Each setter checks against the other field, so
 * moving a whole period later needs EndTime set before StartTime, or SetStartAndEndTime, which
 * checks once and sets both.
 */
using Ical.Net.CalendarComponents;
using System;
using System.Diagnostics;

namespace DataLayer
{
	[DebuggerDisplay("Period ( {StartTime} - {EndTime} )")]
	public class TimePeriod
	{
		private DateTime m_StartTime = DateTime.MinValue;
		public DateTime StartTime
		{
			get
			{
				return m_StartTime;
			}
			set
			{
				if (value >= m_EndTime)
					throw new ApplicationException(TR.Get("TimePeriod: incorrect value of StartTime"));
				m_StartTime = value;
			}
		}

		private DateTime m_EndTime = DateTime.MaxValue;
		public DateTime EndTime
		{
			get
			{
				return m_EndTime;
			}
			set
			{
				if (value <= m_StartTime)
					throw new ApplicationException(TR.Get("TimePeriod: incorrect value of EndTime"));
				m_EndTime = value;
			}
		}

		public void SetStartAndEndTime(DateTime start, DateTime end)
		{
			if (start >= end)
			{
				throw new ApplicationException(TR.Get("TimePeriod: incorrect value of start time and end time"));
			}

			m_StartTime = start;
			m_EndTime = end;
		}
	}
}
