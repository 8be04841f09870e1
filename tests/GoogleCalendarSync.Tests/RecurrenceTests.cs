/*
 * Checks recurring series against scheduler patterns. A remote weekly series with a moved and a
 * cancelled instance is pulled, and a local daily pattern with a changed and a deleted occurrence
 * is pushed. Later syncs must leave both sides unchanged, carry a deleted pattern to the calendar,
 * and settle series edits made on either side. Instances are tied to their series by
 * RecurringEventId and OriginalStartTime, and exceptions to their pattern by RecurrenceIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraScheduler;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace GoogleCalendarSync.Tests {
	public class RecurrenceTests {
		static readonly DateTime Monday = Calendar.Day;

		/// <summary>
		/// Builds an instance of series as it would stand unchanged at originalStart; callers then
		/// alter it.
		/// </summary>
		static Event Instance(Event series, DateTime originalStart) {
			Event instance = Calendar.NewEvent(series.Summary, originalStart);
			instance.RecurringEventId = series.Id;
			instance.OriginalStartTime = new EventDateTime() { DateTime = originalStart };
			return instance;
		}

		[Fact]
		public void SeriesAndPatternsSyncBothWays() {
			Calendar calendar = new Calendar();
			Event weekly = Calendar.NewEvent("Weekly", Monday);
			// COUNT=5 gives weekly indexes 0 to 4, and the EXDATE, written in the local time zone,
			// removes index 1, seven days after Monday.
			weekly.Recurrence = new List<string>() { "RRULE:FREQ=WEEKLY;COUNT=5", "EXDATE;TZID=" + TimeZoneInfo.Local.Id + ":20300311T100000" };
			weekly = calendar.Insert(weekly);
			Event moved = Instance(weekly, Monday.AddDays(14));
			moved.Summary = "Moved";
			moved.Start = new EventDateTime() { DateTime = Monday.AddDays(14).AddHours(4) };
			moved.End = new EventDateTime() { DateTime = Monday.AddDays(14).AddHours(5) };
			calendar.Insert(moved);
			Event cancelled = Instance(weekly, Monday.AddDays(21));
			cancelled.Status = "cancelled";
			calendar.Insert(cancelled);

			Appointment daily = calendar.Storage.CreateAppointment(AppointmentType.Pattern);
			daily.Subject = "Standup";
			// Starts four weeks after Monday, and occurrence index n falls n days later.
			daily.Start = daily.RecurrenceInfo.Start = Monday.AddDays(28);
			daily.End = daily.Start.AddMinutes(15);
			daily.RecurrenceInfo.Rule = "FREQ=DAILY;COUNT=5";
			calendar.Storage.Appointments.Add(daily);
			// Index 1 becomes a changed occurrence and index 3 a deleted one.
			daily.CreateException(AppointmentType.ChangedOccurrence, 1).Subject = "Standup late";
			daily.GetOccurrence(3).Delete();

			calendar.Sync.Synchronize();

			Appointment pattern = calendar.Find("Weekly");
			Assert.Equal((AppointmentType.Pattern, weekly.Id), (pattern.Type, Calendar.SyncId(pattern)));
			var exceptions = pattern.GetExceptions().OrderBy(x => x.RecurrenceIndex).Select(x => (x.RecurrenceIndex, x.Type, x.Subject, x.Start));
			// The EXDATE and the cancelled instance both become deleted occurrences, and the moved
			// instance becomes a changed one with its new start.
			Assert.Equal(new[] {
				(1, AppointmentType.DeletedOccurrence, "Weekly", Monday.AddDays(7)),
				(2, AppointmentType.ChangedOccurrence, "Moved", Monday.AddDays(14).AddHours(4)),
				(3, AppointmentType.DeletedOccurrence, "Weekly", Monday.AddDays(21)) }, exceptions);

			Event series = calendar.Events.Single(x => x.Summary == "Standup");
			// The pushed series holds only the rule; its exceptions go up as separate instances
			// rather than as EXDATE lines.
			Assert.Equal(new[] { "RRULE:FREQ=DAILY;COUNT=5" }, series.Recurrence);
			var instances = calendar.Events.Where(x => x.RecurringEventId == series.Id).OrderBy(x => x.OriginalStartTime.DateTime)
				.Select(x => (x.Status, x.Summary, x.OriginalStartTime.DateTime));
			// Index 1 is one day after the pattern start and index 3 three days after; the
			// cancelled instance carries no summary.
			Assert.Equal(new[] { ("confirmed", "Standup late", (DateTime?)Monday.AddDays(29)), ("cancelled", null, Monday.AddDays(31)) }, instances);
			// Each exception's sync id is the series id followed by an underscore and more text.
			Assert.All(daily.GetExceptions(), x => Assert.StartsWith(series.Id + "_", Calendar.SyncId(x)));

			var tags = calendar.Events.Select(x => x.ETag).ToList();
			var local = calendar.Appointments.SelectMany(x => x.GetExceptions().Prepend(x)).Select(x => (x.Type, x.Subject, x.Start, Calendar.SyncTag(x))).ToList();
			// A second sync with no edits must change no ETag and no local type, subject, start or
			// sync tag.
			calendar.Sync.Synchronize();
			Assert.Equal(tags, calendar.Events.Select(x => x.ETag));
			Assert.Equal(local, calendar.Appointments.SelectMany(x => x.GetExceptions().Prepend(x)).Select(x => (x.Type, x.Subject, x.Start, Calendar.SyncTag(x))));

			// Deleting the pattern must cancel the series on the calendar and leave no live
			// instance of it.
			pattern.Delete();
			calendar.Sync.Synchronize();
			calendar.Sync.Synchronize();
			Assert.Equal("cancelled", calendar.Get(weekly.Id).Status);
			Assert.DoesNotContain(calendar.Events, x => x.RecurringEventId == weekly.Id && x.Status != "cancelled");
			Assert.DoesNotContain(calendar.Appointments, x => x.Subject == "Weekly");
		}

		[Fact]
		public void SeriesChangesOnEitherSideSettleInOneSync() {
			Calendar calendar = new Calendar();
			Event series = Calendar.NewEvent("Series", Monday);
			series.Recurrence = new List<string>() { "RRULE:FREQ=DAILY;COUNT=3" };
			series = calendar.Insert(series);
			Event changed = Instance(series, Monday.AddDays(1));
			changed.Summary = "Changed";
			changed = calendar.Insert(changed);
			calendar.Sync.Synchronize();
			Appointment pattern = calendar.Find("Series");

			pattern.Subject = "Series local";
			calendar.Sync.Synchronize();
			// Pushing the pattern change leaves the changed occurrence's stored tag equal to the
			// instance's current ETag, so the instance isn't later seen as a remote change.
			Assert.Equal(calendar.Get(changed.Id).ETag, Calendar.SyncTag(pattern.FindException(1)));

			Event cancelled = calendar.Get(changed.Id);
			cancelled.Status = "cancelled";
			// Cancelling the instance remotely turns the changed occurrence into a deleted one,
			// and the next sync leaves the instance cancelled.
			calendar.Update(cancelled);
			calendar.Sync.Synchronize();
			calendar.Sync.Synchronize();
			Assert.Equal(AppointmentType.DeletedOccurrence, pattern.FindException(1).Type);
			Assert.Equal("cancelled", calendar.Get(changed.Id).Status);

			pattern.GetOccurrence(2).Delete();
			calendar.Sync.Synchronize();
			Event shortened = calendar.Get(series.Id);
			shortened.Recurrence = new List<string>() { "RRULE:FREQ=DAILY;COUNT=2" };
			calendar.Update(shortened);
			calendar.Sync.Synchronize();
			// The same pattern object takes the new rule and no other appointment appears; Single
			// works because SchedulerStorage keeps exceptions under their pattern, not in Items.
			Assert.Equal(("FREQ=DAILY;COUNT=2", pattern), (pattern.RecurrenceInfo.Rule, calendar.Appointments.Single()));
		}
	}
}
