/*
 * Resolves time zones from Windows or IANA ids and converts DateTime values between UTC and a
 * session's local zone. GetTimeZoneInfoForIANAOrWindowsId first asks the system for the id as
 * given, then tries it translated through a fixed Windows-IANA table in either direction, and
 * caches each zone it finds under the requested id. ToLocal and ToUtc use an explicit zone or else
 * the session's zone from GetContextTimeZone, which falls back to the zone name and finally to
 * UTC. AdjustDateTimeForReading and AdjustDateTimeForWriting move values between their stored form
 * and UTC, going through the server's local zone when asked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
	public static class DateTimeConversions
	{
		/// <summary>
		/// A case-insensitive map from a subset of Windows ids to one IANA id each; ids outside it
		/// resolve only if the system knows them directly.
		/// </summary>
		private static readonly Dictionary<string, string> WindowsToIana = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Dateline Standard Time", "Etc/GMT+12" },
			{ "Hawaiian Standard Time", "Pacific/Honolulu" },
			{ "Alaskan Standard Time", "America/Anchorage" },
			{ "Pacific Standard Time", "America/Los_Angeles" },
			{ "US Mountain Standard Time", "America/Phoenix" },
			{ "Mountain Standard Time", "America/Denver" },
			{ "Central America Standard Time", "America/Guatemala" },
			{ "Central Standard Time", "America/Chicago" },
			{ "Central Standard Time (Mexico)", "America/Mexico_City" },
			{ "Canada Central Standard Time", "America/Regina" },
			{ "SA Pacific Standard Time", "America/Bogota" },
			{ "Eastern Standard Time", "America/New_York" },
			{ "US Eastern Standard Time", "America/Indianapolis" },
			{ "Venezuela Standard Time", "America/Caracas" },
			{ "Atlantic Standard Time", "America/Halifax" },
			{ "SA Western Standard Time", "America/La_Paz" },
			{ "Newfoundland Standard Time", "America/St_Johns" },
			{ "E. South America Standard Time", "America/Sao_Paulo" },
			{ "Argentina Standard Time", "America/Buenos_Aires" },
			{ "Greenland Standard Time", "America/Godthab" },
			{ "Azores Standard Time", "Atlantic/Azores" },
			{ "UTC", "Etc/UTC" },
			{ "GMT Standard Time", "Europe/London" },
			{ "Greenwich Standard Time", "Atlantic/Reykjavik" },
			{ "W. Europe Standard Time", "Europe/Berlin" },
			{ "Central Europe Standard Time", "Europe/Budapest" },
			{ "Romance Standard Time", "Europe/Paris" },
			{ "Central European Standard Time", "Europe/Warsaw" },
			{ "W. Central Africa Standard Time", "Africa/Lagos" },
			{ "GTB Standard Time", "Europe/Bucharest" },
			{ "E. Europe Standard Time", "Europe/Chisinau" },
			{ "Egypt Standard Time", "Africa/Cairo" },
			{ "South Africa Standard Time", "Africa/Johannesburg" },
			{ "FLE Standard Time", "Europe/Kiev" },
			{ "Israel Standard Time", "Asia/Jerusalem" },
			{ "Arabic Standard Time", "Asia/Baghdad" },
			{ "Arab Standard Time", "Asia/Riyadh" },
			{ "Russian Standard Time", "Europe/Moscow" },
			{ "E. Africa Standard Time", "Africa/Nairobi" },
			{ "Iran Standard Time", "Asia/Tehran" },
			{ "Arabian Standard Time", "Asia/Dubai" },
			{ "Afghanistan Standard Time", "Asia/Kabul" },
			{ "Pakistan Standard Time", "Asia/Karachi" },
			{ "India Standard Time", "Asia/Calcutta" },
			{ "Nepal Standard Time", "Asia/Katmandu" },
			{ "Bangladesh Standard Time", "Asia/Dhaka" },
			{ "Myanmar Standard Time", "Asia/Rangoon" },
			{ "SE Asia Standard Time", "Asia/Bangkok" },
			{ "China Standard Time", "Asia/Shanghai" },
			{ "Singapore Standard Time", "Asia/Singapore" },
			{ "W. Australia Standard Time", "Australia/Perth" },
			{ "Taipei Standard Time", "Asia/Taipei" },
			{ "Tokyo Standard Time", "Asia/Tokyo" },
			{ "Korea Standard Time", "Asia/Seoul" },
			{ "Cen. Australia Standard Time", "Australia/Adelaide" },
			{ "AUS Central Standard Time", "Australia/Darwin" },
			{ "E. Australia Standard Time", "Australia/Brisbane" },
			{ "AUS Eastern Standard Time", "Australia/Sydney" },
			{ "West Pacific Standard Time", "Pacific/Port_Moresby" },
			{ "Tasmania Standard Time", "Australia/Hobart" },
			{ "Central Pacific Standard Time", "Pacific/Guadalcanal" },
			{ "New Zealand Standard Time", "Pacific/Auckland" },
			{ "Fiji Standard Time", "Pacific/Fiji" },
			{ "Tonga Standard Time", "Pacific/Tongatapu" }
		};

		/// <summary>
		/// This field must stay declared after WindowsToIana, because static initializers run in
		/// textual order and it reads that table; First keeps one Windows id per IANA id, and no
		/// IANA id repeats in the current entries, so the reverse map is one-to-one.
		/// </summary>
		private static readonly Dictionary<string, string> IanaToWindows = WindowsToIana
			.GroupBy(p => p.Value, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.First().Key, StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Keyed case-insensitively by the id as requested; only zones that were found are stored,
		/// so an unknown id is looked up again on every call.
		/// </summary>
		private static readonly ConcurrentDictionary<string, TimeZoneInfo> Cache = new ConcurrentDictionary<string, TimeZoneInfo>(StringComparer.OrdinalIgnoreCase);

		public static TimeZoneInfo GetTimeZoneInfo(string timeZoneName)
		{
			// The non-throwing form returns null for an empty or unknown name.
			return GetTimeZoneInfoForIANAOrWindowsId(timeZoneName, false);
		}

		public static TimeZoneInfo GetTimeZoneInfoForIANAOrWindowsId(string timeZoneId, bool throwOnError = true)
		{
			// A whitespace-only id counts as empty.
			if (string.IsNullOrWhiteSpace(timeZoneId))
			{
				if (throwOnError)
				{
					throw new ArgumentNullException(nameof(timeZoneId));
				}
				return null;
			}

			TimeZoneInfo result;
			if (Cache.TryGetValue(timeZoneId, out result))
			{
				return result;
			}

			// The id is tried as given first, so whichever form the system accepts resolves
			// without the tables.
			result = FindSystemTimeZone(timeZoneId);
			if (result == null)
			{
				string windowsId;
				// An IANA id the system does not know is retried as its Windows id, for example
				// Europe/Berlin as W. Europe Standard Time.
				if (IanaToWindows.TryGetValue(timeZoneId, out windowsId))
				{
					result = FindSystemTimeZone(windowsId);
				}
			}
			if (result == null)
			{
				string ianaId;
				// A Windows id the system does not know is retried as its IANA id, which covers
				// systems that list zones by IANA id.
				if (WindowsToIana.TryGetValue(timeZoneId, out ianaId))
				{
					result = FindSystemTimeZone(ianaId);
				}
			}

			if (result == null)
			{
				if (throwOnError)
				{
					throw new TimeZoneNotFoundException("Time zone '" + timeZoneId + "' was not found.");
				}
				return null;
			}

			// Two threads that miss the cache at the same time both look the zone up, and the
			// later write replaces the earlier one.
			Cache[timeZoneId] = result;
			return result;
		}

		public static string TryGetWindowsTimeZone(string timeZone)
		{
			// Null or empty comes back unchanged, as does any name missing from the IANA table,
			// including a name already in Windows form.
			if (string.IsNullOrEmpty(timeZone))
			{
				return timeZone;
			}

			string windowsId;
			if (IanaToWindows.TryGetValue(timeZone, out windowsId))
			{
				return windowsId;
			}
			return timeZone;
		}

		public static Dictionary<string, string> GetWindowsToIANATimeZoneMapping()
		{
			// Returns a copy, so callers cannot change the shared table.
			return new Dictionary<string, string>(WindowsToIana, StringComparer.OrdinalIgnoreCase);
		}

		public static List<string> GetAllIANATimeZones()
		{
			// Lists only the table's IANA ids in sorted order, not every zone the system knows.
			return IanaToWindows.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
		}

		public static DateTime ToLocal(this DateTime utcDateTime, ISessionContext context, TimeZoneInfo timeZone = null)
		{
			TimeZoneInfo tz = timeZone ?? GetContextTimeZone(context);
			// A Local value is converted to UTC first, while Utc and Unspecified values are both
			// taken as UTC; the result is marked Unspecified because no DateTimeKind names an
			// arbitrary zone.
			DateTime utc = utcDateTime.Kind == DateTimeKind.Local ? utcDateTime.ToUniversalTime() : DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);
			return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, tz), DateTimeKind.Unspecified);
		}

		public static DateTime ToUtc(this DateTime localDateTime, ISessionContext context, TimeZoneInfo timeZone = null)
		{
			if (localDateTime.Kind == DateTimeKind.Utc)
			{
				// A value already in UTC returns as it is, whatever zone is given.
				return localDateTime;
			}

			TimeZoneInfo tz = timeZone ?? GetContextTimeZone(context);
			// Dropping the kind to Unspecified makes a Local value read as clock time in tz, and
			// ConvertTimeToUtc rejects a Local value paired with a zone other than the machine's.
			DateTime local = DateTime.SpecifyKind(localDateTime, DateTimeKind.Unspecified);
			// A clock time inside a spring-forward gap does not exist and ConvertTimeToUtc would
			// throw; moving it one hour later clears a one-hour gap, so 02:30 in a 02:00 to 03:00
			// gap becomes 03:30.
			if (tz.IsInvalidTime(local))
			{
				local = local.AddHours(1);
			}
			return TimeZoneInfo.ConvertTimeToUtc(local, tz);
		}

		public static DateTime AdjustDateTimeForReading(DateTime value, bool useServerTimeZone)
		{
			if (useServerTimeZone)
			{
				// With server-zone storage, the raw value is taken as the machine's local time and
				// converted to UTC; otherwise it is already UTC and only receives the Utc kind.
				return DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();
			}
			return DateTime.SpecifyKind(value, DateTimeKind.Utc);
		}

		public static object AdjustDateTimeForWriting(object value, bool useServerTimeZone)
		{
			// Values that are not DateTime, null included, pass through unchanged.
			if (!(value is DateTime))
			{
				return value;
			}

			DateTime dateTime = (DateTime)value;
			if (useServerTimeZone)
			{
				// With server-zone storage, a Local value stays as it is, and a Utc or Unspecified
				// value is taken as UTC and turned into the machine's local time.
				return dateTime.Kind == DateTimeKind.Local ? dateTime : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc).ToLocalTime();
			}
			// Otherwise a Local value becomes UTC, and other kinds are stored unchanged.
			return dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime;
		}

		private static TimeZoneInfo GetContextTimeZone(ISessionContext context)
		{
			// Without a session the zone is UTC.
			if (context == null)
			{
				return TimeZoneInfo.Utc;
			}

			TimeZoneInfo tz = null;
			try
			{
				// A context may throw NotSupportedException or NotImplementedException here; both
				// are ignored so the zone name is tried next.
				tz = context.Timezone();
			}
			catch (NotSupportedException)
			{
			}
			catch (NotImplementedException)
			{
			}

			if (tz == null)
			{
				try
				{
					// The name goes through the non-throwing lookup, so an empty or unknown name
					// yields null and the UTC fallback.
					tz = GetTimeZoneInfo(context.TimezoneName());
				}
				catch (NotSupportedException)
				{
				}
				catch (NotImplementedException)
				{
				}
			}

			return tz ?? TimeZoneInfo.Utc;
		}

		private static TimeZoneInfo FindSystemTimeZone(string id)
		{
			try
			{
				// An unknown id and corrupt zone data both return null, so the caller can move on
				// to the next candidate id.
				return TimeZoneInfo.FindSystemTimeZoneById(id);
			}
			catch (TimeZoneNotFoundException)
			{
				return null;
			}
			catch (InvalidTimeZoneException)
			{
				return null;
			}
		}
	}
}
