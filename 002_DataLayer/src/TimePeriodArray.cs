using System;
using System.Collections.Generic;

namespace DataLayer
{
	public class TimePeriodArray
	{
		private readonly long interval = 1;

		public TimePeriodArray() : this(1) { }

		public TimePeriodArray(long interval) {
			this.interval = interval;
		}

		private List<TimePeriod> m_arrPeriod = new List<TimePeriod>();
		public IList<TimePeriod> GetPeriods()
		{
			return m_arrPeriod.AsReadOnly();
		}

		public void AddPeriod(TimePeriod period)
		{
			var timePeriod = AdjustDateTimeKind(period.StartTime, period.EndTime, m_arrPeriod.Count > 0 ? m_arrPeriod[0].StartTime.Kind : (DateTimeKind?)null);

			if (timePeriod.StartTime.Kind != timePeriod.EndTime.Kind ||
				(m_arrPeriod.Count > 0 && m_arrPeriod[0].StartTime.Kind != timePeriod.StartTime.Kind))
			{
				throw new ApplicationException(TR.Get("TimePeriod: Incompatible timezone of start time and end time"));
			}
			try {
				for (int i = 0; i < m_arrPeriod.Count; i++)
				{
					TimePeriod item = m_arrPeriod[i];
					if (item == null)
						continue;

					if (item.StartTime <= timePeriod.StartTime && item.EndTime >= timePeriod.EndTime)
					{ //timePeriod is subrange of period
						return;
					}
					if (item.StartTime.Ticks > timePeriod.EndTime.Ticks + interval)
					{
						// if the period item starts after the trying-period, we have to insert the period to the queue
						m_arrPeriod.Insert(i, timePeriod);
						return;
					}

					// if there is an overlap, or intervals are adjacent..
					if (item.EndTime.Ticks + interval >= timePeriod.StartTime.Ticks)
					{ //the new period conflicts with the item

						if (item.StartTime > timePeriod.StartTime)
						{ //the period has higher datetime range
							if (item.StartTime.Ticks <= timePeriod.EndTime.Ticks + interval && item.EndTime >= timePeriod.EndTime)
							{ // the period has a start time within the adding times, or is adjacent to the te new time
								item.StartTime = timePeriod.StartTime;//join it to the period
								return;
							}
						}
						if (item.StartTime <= timePeriod.StartTime && item.EndTime < timePeriod.EndTime)
						{ //the period has higher end time

							if (item.EndTime.Ticks + interval >= timePeriod.StartTime.Ticks)
							{ // the period has an end time within the adding times, or is adjacent to the te new time
								item.EndTime = timePeriod.EndTime;//join it to the period
								timePeriod = item;
								m_arrPeriod[i] = null;
								continue;
							}
						}

						//the period has a smaller range than the (adding) period, so just adjust the (adding) period.
						if (item.StartTime > timePeriod.StartTime && item.EndTime < timePeriod.EndTime)
						{
							item.StartTime = timePeriod.StartTime;
							item.EndTime = timePeriod.EndTime;
							timePeriod = item;
							m_arrPeriod[i] = null;
						}
						else
						{
							throw new ApplicationException(TR.Get("Error in TimePeriodArray::AddPeriod method"));
						}
					}
				}
			}
			finally {
				m_arrPeriod.RemoveAll(t => t == null);
			}
			m_arrPeriod.Add(timePeriod);
		}

		public void DeletePeriod(TimePeriod period)
		{
			var timePeriod = AdjustDateTimeKind(period.StartTime, period.EndTime, m_arrPeriod.Count > 0 ? m_arrPeriod[0].StartTime.Kind : (DateTimeKind?)null);

			if (timePeriod.StartTime.Kind != timePeriod.EndTime.Kind ||
				(m_arrPeriod.Count > 0 && m_arrPeriod[0].StartTime.Kind != timePeriod.StartTime.Kind))
			{
				throw new ApplicationException(TR.Get("TimePeriod: Incompatible timezone of start time and end time"));
			}
			try {
				for (int i = 0; i < m_arrPeriod.Count; i++)
				{
					TimePeriod oldPeriod = m_arrPeriod[i];
					if (oldPeriod.StartTime >= timePeriod.StartTime && oldPeriod.EndTime == timePeriod.EndTime)
					{
						m_arrPeriod.RemoveAt(i);
						return;
					}
					if (oldPeriod.StartTime < timePeriod.StartTime && oldPeriod.EndTime > timePeriod.EndTime)
					{	//make 2 periods
						var subperiod = new TimePeriod()
						{
							StartTime = timePeriod.EndTime,
							EndTime = oldPeriod.EndTime
						};
						m_arrPeriod.Insert(i + 1, subperiod);
						oldPeriod.EndTime = timePeriod.StartTime;
						return;
					}
					if (oldPeriod.StartTime >= timePeriod.StartTime && oldPeriod.StartTime < timePeriod.EndTime && oldPeriod.EndTime > timePeriod.EndTime)
					{	//make 1 period
						oldPeriod.StartTime = timePeriod.EndTime;
						return;
					}
					if (oldPeriod.StartTime < timePeriod.StartTime && oldPeriod.EndTime == timePeriod.EndTime)
					{	//make 1 period
						oldPeriod.EndTime = timePeriod.StartTime;
						return;
					}

					if (oldPeriod.StartTime < timePeriod.StartTime && oldPeriod.EndTime < timePeriod.EndTime && oldPeriod.EndTime > timePeriod.StartTime)
					{	//make 1 period
						oldPeriod.EndTime = timePeriod.StartTime;
						continue;
					}

					if (oldPeriod.StartTime >= timePeriod.EndTime)
					{
						return;
					}
					if (oldPeriod.EndTime <= timePeriod.StartTime)
					{
						continue;
					}

					if (oldPeriod.StartTime == timePeriod.StartTime && oldPeriod.StartTime < timePeriod.EndTime)
					{
						m_arrPeriod[i] = null;
						continue;
					}
					if (oldPeriod.StartTime > timePeriod.StartTime && oldPeriod.EndTime < timePeriod.EndTime)
					{
						m_arrPeriod[i] = null;
						continue;
					}
					throw new ApplicationException(TR.Get("Error in TimePeriodArray::DeletePeriod method"));
				}
			}
			finally {
				m_arrPeriod.RemoveAll(t => t == null);
			}
			return;
		}

		private static TimePeriod AdjustDateTimeKind(DateTime start, DateTime end, DateTimeKind? preferred)
		{
			bool useStart = start.Ticks == DateTime.MinValue.Ticks || start.Ticks == DateTime.MaxValue.Ticks;
			bool useEnd = end.Ticks == DateTime.MinValue.Ticks || end.Ticks == DateTime.MaxValue.Ticks;

			if (useStart)
				start = DateTime.SpecifyKind(start, (useEnd && preferred.HasValue) ? preferred.Value : end.Kind);
			if (useEnd)
				end = DateTime.SpecifyKind(end, (useStart && preferred.HasValue) ? preferred.Value : start.Kind);

			var period = new TimePeriod();
			period.SetStartAndEndTime(start, end);
			return period;
		}
	}
}
