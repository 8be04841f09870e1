/*
 * Decides whether a local appointment already matches a Google Calendar event, returning false at
 * the first difference. It checks type against status, then subject, description, location, start,
 * end, recurrence and reminder offsets. Event times are read through the storage's time zone
 * engine. The reminder check applies the same overdue filtering that the mapper uses when it
 * copies reminders in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraScheduler.Native;
using Google.Apis.Calendar.v3.Data;
using iCS = DevExpress.XtraScheduler.iCalendar;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	internal static class AppointmentEventComparer {
		public static bool Compare(Appointment apt, Event ev, IStorageOptions options) {
			TimeZoneEngine timeZoneEngine = options.TimeZoneEngine;
			// An exception matches a cancelled event and nothing else, before any field is
			// compared.
			if (apt.Type == AppointmentType.Exception && ev.Status != "cancelled")
				return false;
			if ((ev.Status == "cancelled" && apt.Type == AppointmentType.Exception))
				return true;
			if (!IsStringEqual(apt.Subject, ev.Summary))
				return false;
			if (!IsStringEqual(apt.Description, ev.Description))
				return false;
			if (!IsStringEqual(apt.Location, ev.Location))
				return false;
			if (apt.Start != EventHelper.GetDateTime(ev.Start, timeZoneEngine))
				return false;
			if (apt.End != EventHelper.GetDateTime(ev.End, timeZoneEngine))
				return false;
			if (apt.Type == AppointmentType.Normal)
				if (ev.Recurrence != null)
					return false;
			if (apt.Type == AppointmentType.Pattern)
				if (!CompareRecurrenceRule(apt, ev))
					return false;
			if (apt.Type == AppointmentType.Exception)
				if (ev.Status != "cancelled")
					return false;
			if (apt.Type == AppointmentType.OccurrenceInfo)
				if (ev.Status != "confirmed")
					return false;
			if (!CompareReminders(apt, ev.Reminders, options))
				return false;
			return true;
		}
		/// <summary>
		/// Compares the two reminder sets as sorted lists of minute offsets, so reminders of 15 and
		/// 60 minutes match overrides given as 60 then 15. While overdue reminders are skipped,
		/// non-pattern appointments drop offsets whose alert is before now on both sides. For
		/// example, with start 10:00 and now 9:50, a 15-minute offset alerts at 9:45 and is left
		/// out.
		/// </summary>
		static bool CompareReminders(Appointment apt, Event.RemindersData evReminders, IStorageOptions options) {
			IList<Reminder> aptReminders = apt.Reminders;
			IList<EventReminder> evReminderOverrides = evReminders?.Overrides ?? new List<EventReminder>();
			// With UseDefault the event stands for the calendar's default offsets, as the mapper
			// reads it.
			if (evReminders?.UseDefault == true && options.DefaultTimeBeforeStart != null)
				evReminderOverrides = options.DefaultTimeBeforeStart.Select(x => new EventReminder() { Minutes = (int)x.TotalMinutes }).ToList();

			DateTime nowTime = options.TimeZoneEngine.ToOperationTimeFromUtc(DateTime.UtcNow);
			DateTime aptStart = apt.Start;
			IEnumerable<EventReminder> filteredOverrides = evReminderOverrides;
			if (apt.Type != AppointmentType.Pattern && options.SkipOverdueReminders) {
				filteredOverrides = evReminderOverrides.Where(x => aptStart.AddMinutes(-x.Minutes.Value) >= nowTime);
				aptReminders = apt.Reminders.Where(x => x.AlertTime >= nowTime).ToList();
			}

			List<Reminder> sortedAptReminders = aptReminders.OrderBy(x => x.TimeBeforeStart).ToList();
			List<EventReminder> sortedEvOverrides = filteredOverrides.OrderBy(x => x.Minutes).ToList();
			if (aptReminders.Count != sortedEvOverrides.Count)
				return false;
			for (int i = 0; i < sortedAptReminders.Count; i++) {
				int aptReminderMinutes = (int)sortedAptReminders[i].TimeBeforeStart.TotalMinutes;
				if (aptReminderMinutes != sortedEvOverrides[i].Minutes)
					return false;
			}
			return true;
		}
		/// <summary>
		/// Both rules go through the iCalendar helper into normalized text, so a plain string
		/// compare is enough. An event with no recurrence list never matches a pattern.
		/// </summary>
		static bool CompareRecurrenceRule(Appointment apt, Event ev) {
			if (ev.Recurrence == null)
				return false;
			string rule1 = iCS.iCalendarHelper.ExtractRecurrenceRule(apt.RecurrenceInfo, true);
			string rule2 = iCS.iCalendarHelper.NormalizeRecurrenceRule(EventHelper.GetEventRecurrenceInfo(ev).RecurrenceRule, true);
			return rule1 == rule2;
		}
		/// <summary>
		/// Null and empty count as equal, so an empty local subject matches a missing summary.
		/// </summary>
		static bool IsStringEqual(string str1, string str2) {
			if (string.IsNullOrEmpty(str1) && string.IsNullOrEmpty(str2))
				return true;
			return str1 == str2;
		}
	}
}
