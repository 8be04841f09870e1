// Stand-in for the scheduler core's recurrence and iCalendar helpers (the library is not served
// here). Ical.Net parses and writes the rules and works out the occurrence dates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DevExpress.XtraScheduler.iCalendar.Components;
using DevExpress.XtraScheduler.iCalendar.Native;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;

namespace DevExpress.XtraScheduler {
	/// <summary>
	/// A pattern's rule: its first start and the RRULE value, e.g. "FREQ=WEEKLY;COUNT=5".
	/// </summary>
	public class RecurrenceInfo {
		public DateTime Start { get; set; }
		public string Rule { get; set; }
	}

	/// <summary>
	/// Occurrence starts of a rule, numbered from 0 at the rule's start, in floating local time.
	/// </summary>
	public class OccurrenceCalculator {
		readonly RecurrenceInfo info;

		OccurrenceCalculator(RecurrenceInfo info) {
			this.info = info;
		}

		public static OccurrenceCalculator CreateInstance(RecurrenceInfo info, TimeZoneInfo timeZone) {
			return new OccurrenceCalculator(info);
		}

		public DateTime CalcOccurrenceStartTime(int index) {
			return FindStart(index) ?? DateTime.MinValue;
		}
		/// <summary>
		/// The index of the occurrence that starts at start, or -1.
		/// </summary>
		public int FindOccurrenceIndex(DateTime start, Appointment pattern) {
			int index = 0;
			foreach(DateTime occurrenceStart in Starts().TakeWhile(x => x <= start)) {
				if(occurrenceStart == start)
					return index;
				index++;
			}
			return -1;
		}
		internal DateTime? FindStart(int index) {
			return Starts().Skip(index).Select(x => (DateTime?)x).FirstOrDefault();
		}

		IEnumerable<DateTime> Starts() {
			if(string.IsNullOrEmpty(info.Rule))
				return Enumerable.Empty<DateTime>();
			CalendarEvent calendarEvent = new CalendarEvent() {
				DtStart = new CalDateTime(info.Start, null, true),
				RecurrenceRule = new RecurrencePattern(info.Rule)
			};
			return calendarEvent.GetOccurrences().Select(x => x.Period.StartTime.Value);
		}
	}
}

namespace DevExpress.XtraScheduler.iCalendar {
	public static class iCalendarHelper {
		public static string ExtractRecurrenceRule(RecurrenceInfo info, bool useDefaultWeekStart) {
			return Normalize(info.Rule, useDefaultWeekStart);
		}
		/// <summary>
		/// The same text as ExtractRecurrenceRule gives for the same rule.
		/// </summary>
		public static string NormalizeRecurrenceRule(RecurrenceRuleProperty rule, bool useDefaultWeekStart) {
			return Normalize(rule.Value, useDefaultWeekStart);
		}
		public static void ApplyRecurrenceRule(RecurrenceRuleProperty rule, string timeZoneId, RecurrenceInfo info) {
			info.Rule = rule.Value;
		}

		/// <summary>
		/// The rule as Ical.Net writes it; with useDefaultWeekStart the week starts on Monday.
		/// </summary>
		static string Normalize(string rule, bool useDefaultWeekStart) {
			RecurrencePattern pattern = new RecurrencePattern(rule);
			if(useDefaultWeekStart)
				pattern.FirstDayOfWeek = DayOfWeek.Monday;
			return pattern.ToString();
		}
	}
}

namespace DevExpress.XtraScheduler.iCalendar.Native {
	public class iCalendarContentLine {
		public string Name { get; set; }
		public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public string Value { get; set; }
	}

	/// <summary>
	/// Splits a content line such as "EXDATE;TZID=Europe/Berlin:20261215T100000" into its name,
	/// parameters and value.
	/// </summary>
	public class iCalendarContentLineParser {
		public iCalendarContentLine Parse(string line, int index) {
			int colon = -1;
			bool quoted = false;
			for(int i = 0; i < line.Length && colon < 0; i++) {
				if(line[i] == '"')
					quoted = !quoted;
				else if(line[i] == ':' && !quoted)
					colon = i;
			}
			string[] head = (colon < 0 ? line : line.Substring(0, colon)).Split(';');
			iCalendarContentLine result = new iCalendarContentLine() {
				Name = head[0].Trim().ToUpperInvariant(),
				Value = colon < 0 ? string.Empty : line.Substring(colon + 1)
			};
			foreach(string parameter in head.Skip(1)) {
				int equals = parameter.IndexOf('=');
				if(equals > 0)
					result.Parameters[parameter.Substring(0, equals)] = parameter.Substring(equals + 1).Trim('"');
			}
			return result;
		}
	}

	public class iCalendarBodyItem {
		public iCalendarBodyItem(string name) {
			Name = name;
		}

		public string Name { get; }
	}

	public static class iCalendarObjectFactory {
		public static iCalendarBodyItem CreateBodyItem(string name, Dictionary<string, string> parameters, string value) {
			switch(name) {
				case "EXDATE":
					return new ExceptionDateTimesProperty(parameters, value);
				case "RRULE":
					return new RecurrenceRuleProperty(value);
				default:
					return new iCalendarBodyItem(name);
			}
		}
	}
}

namespace DevExpress.XtraScheduler.iCalendar.Components {
	public class RecurrenceRuleProperty : iCalendarBodyItem {
		public RecurrenceRuleProperty(string value) : base("RRULE") {
			Value = value;
		}

		public string Value { get; }
	}

	/// <summary>
	/// Date-time values with the zone that TZID names.
	/// </summary>
	public abstract class TimeZoneDateTimePropertyBase : iCalendarBodyItem {
		protected TimeZoneDateTimePropertyBase(string name, Dictionary<string, string> parameters, string value) : base(name) {
			parameters.TryGetValue("TZID", out string timeZoneId);
			TimeZoneIdentifier = timeZoneId;
			foreach(string text in value.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
				string trimmed = text.Trim();
				DateTime dateTime = DateTime.ParseExact(trimmed.TrimEnd('Z'), new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
				Values.Add(trimmed.EndsWith("Z") ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc) : dateTime);
				HasTime = trimmed.Length > 8;
			}
		}

		public string TimeZoneIdentifier { get; }
		public List<DateTime> Values { get; } = new List<DateTime>();
		bool HasTime { get; }

		/// <summary>
		/// Turns the values into local time: from the TZID zone, or from UTC for a trailing Z.
		/// Dates and floating times stay as they are.
		/// </summary>
		public void ApplyTimeZone() {
			if(!HasTime)
				return;
			for(int i = 0; i < Values.Count; i++) {
				TimeZoneInfo source = Values[i].Kind == DateTimeKind.Utc ? TimeZoneInfo.Utc
					: TimeZoneIdentifier == null ? null : TimeZoneInfo.FindSystemTimeZoneById(TimeZoneIdentifier);
				if(source != null)
					Values[i] = DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(Values[i], DateTimeKind.Unspecified), source, TimeZoneInfo.Local), DateTimeKind.Unspecified);
			}
		}
	}

	public class ExceptionDateTimesProperty : TimeZoneDateTimePropertyBase {
		public ExceptionDateTimesProperty(Dictionary<string, string> parameters, string value) : base("EXDATE", parameters, value) {
		}
	}
}

namespace DevExpress.XtraScheduler.VCalendar {
	public static class VCalendarUtils {
		public static string ToVCalendarDateTimeExact(DateTime dateTime, bool utc) {
			return dateTime.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + (utc ? "Z" : string.Empty);
		}
	}
}
