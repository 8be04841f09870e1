/*
 * Converts between Google EventDateTime values and scheduler times through a TimeZoneEngine, and
 * finds a changed occurrence's index in its series. It builds an RRULE line, parses an event's
 * recurrence lines into EXDATE and RRULE objects, and builds cancelled exception events. All-day
 * values travel as a yyyy-MM-dd Date string; timed values go through local time on the Google side
 * and operation time on the scheduler side.
 */
using System;
using System.Globalization;
using Google.Apis.Calendar.v3.Data;
using DevExpress.XtraScheduler.iCalendar;
using DevExpress.XtraScheduler.iCalendar.Native;
using DevExpress.XtraScheduler.iCalendar.Components;
using DevExpress.XtraScheduler.VCalendar;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	using DevExpress.XtraScheduler.Native;

	internal static class EventHelper {
		public class EventRecurrenceInfo {
			public ExceptionDateTimesProperty ExceptionDates { get; internal set; }
			public RecurrenceRuleProperty RecurrenceRule { get; internal set; }
		}

		/// <summary>
		/// A null input gives DateTime.MinValue. An all-day Date is returned as parsed, with no
		/// time zone conversion.
		/// </summary>
		public static DateTime GetDateTime(EventDateTime eventDateTime, TimeZoneEngine timeZoneEngine) {
			if (eventDateTime == null)
				return DateTime.MinValue;

			if (!string.IsNullOrEmpty(eventDateTime.Date)) {
				DateTime date = DateTime.MinValue;
				if (DateTime.TryParseExact(eventDateTime.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
					return date;
			}

			// Reached when Date is empty or does not parse; the timestamp is read as local time
			// and converted to operation time.
			return timeZoneEngine.ToOperationTime(eventDateTime.DateTime.Value, TimeZoneEngine.Local.Id);
		}

		public static bool IsAllDay(EventDateTime start) {
			if (start == null)
				return false;
			return !string.IsNullOrEmpty(start.Date);
		}

		/// <summary>
		/// Searches change occurrence index of pattern.
		/// </summary>
		/// <param name="pattern">Unmodified pattern appointment</param>
		/// <param name="changeOccurrence">Changed occurrence event</param>
		/// <returns>Change occurrence index </returns>
		public static int CalcChangeOccurrenceIndex(Appointment pattern, Event changeOccurrence, TimeZoneEngine tze) {
			var calculator = OccurrenceCalculator.CreateInstance(pattern.RecurrenceInfo, tze.OperationTimeZone);
			// Both index methods resolve an original start to operation time and ask the
			// calculator which occurrence of the pattern starts then; they differ only in where
			// that start comes from.
			return calculator.FindOccurrenceIndex(GetDateTime(changeOccurrence.OriginalStartTime, tze), pattern);
		}
		/// <summary>
		/// Searches changed occurrence index of pattern.
		/// </summary>
		/// <param name="pattern">Unmodified pattern appointment</param>
		/// <param name="originalStart">Original occurrence start of the changed occurrence</param>
		/// <returns>Changed occurrence index </returns>
		public static int CalcChangedOccurrenceIndex(Appointment pattern, EventDateTime originalStart, TimeZoneEngine tze) {
			var calculator = OccurrenceCalculator.CreateInstance(pattern.RecurrenceInfo, tze.OperationTimeZone);
			return calculator.FindOccurrenceIndex(GetDateTime(originalStart, tze), pattern);
		}

		public static string CalcRRule(Appointment apt, bool useDefaultWeekStart = false) {
			// Google keeps recurrence as iCalendar content lines, so the rule body gets the RRULE:
			// name prefix.
			return "RRULE:" + iCalendarHelper.ExtractRecurrenceRule(apt.RecurrenceInfo, useDefaultWeekStart);
		}

		/// <summary>
		/// Timed values are converted from operation time to local time. The Windows-style zone id
		/// is converted to IANA, or left null when none is given.
		/// </summary>
		public static EventDateTime GetEventDate(bool allDay, DateTime dateTime, TimeZoneEngine tze, string timeZoneId) {
			if (allDay)
				return new EventDateTime() { Date = dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
			dateTime = tze.FromOperationTime(dateTime, TimeZoneEngine.Local.Id);
			var timeZone = string.IsNullOrEmpty(timeZoneId) ? null : IANAToTimeZoneIdConverter.ConvertToIANATimeZone(timeZoneId);
			return new EventDateTime() { DateTime = dateTime, TimeZone = timeZone };
		}
		/// <summary>
		/// Unlike the overload above, no conversion: the time and IANA id are written as given.
		/// </summary>
		public static EventDateTime GetEventDate(bool allDay, DateTime dateTime, string ianaTimeZoneId) {
			if (allDay)
				return new EventDateTime() { Date = dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
			return new EventDateTime() { DateTime = dateTime, TimeZone = ianaTimeZoneId };
		}

		/// <summary>
		/// Lines other than EXDATE and RRULE are ignored. If several EXDATE lines appear, only the
		/// last is kept.
		/// </summary>
		public static EventRecurrenceInfo GetEventRecurrenceInfo(Event ev) {
			iCalendarContentLineParser parser = new iCalendarContentLineParser();
			EventRecurrenceInfo info = new EventRecurrenceInfo();
			foreach (var recurrence in ev.Recurrence) {
				iCalendarContentLine contentLine = parser.Parse(recurrence, 0);
				iCalendarBodyItem obj = iCalendarObjectFactory.CreateBodyItem(contentLine.Name, contentLine.Parameters, contentLine.Value);
				if (obj.Name == "EXDATE") {
					info.ExceptionDates = (ExceptionDateTimesProperty)obj;
					// The exception dates have ApplyTimeZone applied as soon as they are read.
					info.ExceptionDates.ApplyTimeZone();
				}
				else if (obj.Name == "RRULE")
					info.RecurrenceRule = (RecurrenceRuleProperty)obj;
			}
			return info;
		}

		public static Event CreateExDateEvent(Event pattern, DateTime exceptionDate, string exceptionDateTimeZoneIanaId, TimeZoneEngine tze) {
			Event ev = new Event();
			// UTC is used only to build the id; OriginalStartTime keeps the unconverted time with
			// the given IANA zone.
			DateTime uts = tze.ToUtcTime(exceptionDate, TimeZoneEngine.Local.Id);
			bool allDay = IsAllDay(pattern.Start);
			ev.OriginalStartTime = GetEventDate(allDay, exceptionDate, exceptionDateTimeZoneIanaId);
			// The id is the pattern id, an underscore and the exact UTC stamp from VCalendarUtils.
			ev.Id = pattern.Id + '_' + VCalendarUtils.ToVCalendarDateTimeExact(uts, true);
			ev.RecurringEventId = pattern.Id;
			// No ETag is set, which is how IsExceptionDateEvent tells this event from one loaded
			// from the server.
			ev.Status = "cancelled";
			return ev;
		}

		public static bool IsExceptionDateEvent(Event gEvent) {
			return gEvent.ETag == null;
		}
	}
}
