/*
 * Tests the rule classes behind the sync without running a full sync. AppointmentEventComparer
 * decides whether an appointment and an event already hold the same data, and
 * AppointmentEventMapper copies one onto the other. ProgressTracker turns counts into a fraction,
 * and SynchronizationState must survive a trip through XML. Options comes from a fresh Calendar's
 * component, so mapping and comparing use its settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.GoogleCalendar.Internal;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace GoogleCalendarSync.Tests {
	public class RuleTests {
		readonly Calendar calendar = new Calendar();
		IStorageOptions Options { get { return calendar.Sync; } }

		Appointment NewAppointment(AppointmentType type = AppointmentType.Normal) {
			Appointment apt = calendar.Storage.CreateAppointment(type);
			apt.Subject = "Meeting";
			apt.Start = Calendar.Day;
			apt.End = Calendar.Day.AddHours(1);
			return apt;
		}
		static Event WithReminders(Event ev, params int[] minutes) {
			// Overrides get only their minutes; UseDefault and Method stay unset.
			ev.Reminders = new Event.RemindersData() { Overrides = minutes.Select(x => new EventReminder() { Minutes = x }).ToList() };
			return ev;
		}
		static void AddReminder(Appointment apt, int minutes) {
			Reminder reminder = apt.CreateNewReminder();
			reminder.TimeBeforeStart = TimeSpan.FromMinutes(minutes);
			apt.Reminders.Add(reminder);
		}

		[Fact]
		public void ComparerMatchesOnlyPairsThatCarryTheSameData() {
			Appointment apt = NewAppointment();
			AddReminder(apt, 10);
			AddReminder(apt, 30);
			Func<Event> matching = () => WithReminders(Calendar.NewEvent("Meeting", Calendar.Day), 30, 10);
			// Reminder order doesn't matter: 10 and 30 minutes match 30 and 10.
			Assert.True(AppointmentEventComparer.Compare(apt, matching(), Options));

			Event emptyDescription = matching();
			emptyDescription.Description = "";
			// An empty description matches the appointment's unset one.
			Assert.True(AppointmentEventComparer.Compare(apt, emptyDescription, Options));
			Event moved = matching();
			moved.End.DateTime = Calendar.Day.AddHours(2);
			Assert.False(AppointmentEventComparer.Compare(apt, moved, Options));
			Event recurring = matching();
			recurring.Recurrence = new List<string>() { "RRULE:FREQ=DAILY" };
			// A recurrence rule on the event breaks the match with a normal appointment.
			Assert.False(AppointmentEventComparer.Compare(apt, recurring, Options));
			// A single reminder that is off by one minute breaks the match.
			Assert.False(AppointmentEventComparer.Compare(apt, WithReminders(Calendar.NewEvent("Meeting", Calendar.Day), 10, 31), Options));
		}

		[Fact]
		public void ComparerMatchesADeletedOccurrenceOnlyWithACancelledEvent() {
			Appointment pattern = NewAppointment(AppointmentType.Pattern);
			pattern.RecurrenceInfo.Start = pattern.Start;
			pattern.RecurrenceInfo.Rule = "FREQ=DAILY;COUNT=3";
			Appointment deleted = pattern.CreateException(AppointmentType.DeletedOccurrence, 1);
			Event instance = Calendar.NewEvent("Other text", Calendar.Day.AddDays(5));

			instance.Status = "confirmed";
			// For a deleted occurrence only the cancelled status counts: summary and start differ,
			// yet the pair matches once the event is cancelled.
			Assert.False(AppointmentEventComparer.Compare(deleted, instance, Options));
			instance.Status = "cancelled";
			Assert.True(AppointmentEventComparer.Compare(deleted, instance, Options));
			// The rule still matches with its parts in another order, so rules are compared part
			// by part, not as text.
			Assert.True(AppointmentEventComparer.Compare(pattern, new Event() { Summary = "Meeting", Start = new EventDateTime() { DateTime = Calendar.Day }, End = new EventDateTime() { DateTime = Calendar.Day.AddHours(1) },
				Recurrence = new List<string>() { "RRULE:COUNT=3;FREQ=DAILY" } }, Options));
		}

		[Fact]
		public void MapperKeepsSyncFieldsAndCancellationsApart() {
			Appointment apt = NewAppointment();
			apt.CustomFields["gId"] = "old";
			apt.CustomFields["Empty"] = "";
			Event ev = new Event();
			// Neither the gId sync field nor the empty Empty field is written, so no extended
			// properties are created.
			AppointmentEventMapper.AssignAppointmentToEvent(Options, ev, apt);
			Assert.Null(ev.ExtendedProperties);

			// A cancelled event changes no appointment data; only the sync id and tag are taken
			// from it.
			AppointmentEventMapper.AssignEventToAppointment(Options, apt, new Event() { Id = "new", ETag = "tag", Status = "cancelled", Summary = "Ignored" });
			Assert.Equal(("Meeting", "new", "tag"), (apt.Subject, Calendar.SyncId(apt), Calendar.SyncTag(apt)));
		}

		[Fact]
		public void MapperSendsADeletedOccurrenceAsACancelledInstanceOfItsSeries() {
			Appointment pattern = NewAppointment(AppointmentType.Pattern);
			pattern.RecurrenceInfo.Start = pattern.Start;
			pattern.RecurrenceInfo.Rule = "FREQ=DAILY;COUNT=3";
			pattern.CustomFields["gId"] = "series";
			Appointment deleted = pattern.CreateException(AppointmentType.DeletedOccurrence, 2);
			Event ev = new Event();

			AppointmentEventMapper.AssignAppointmentToEvent(Options, ev, deleted);

			// Index 2 of a daily pattern starting at Calendar.Day gives an original start two days
			// later; the instance has no summary and points at the pattern's gId.
			Assert.Equal(("cancelled", "series", null, (DateTime?)Calendar.Day.AddDays(2)), (ev.Status, ev.RecurringEventId, ev.Summary, ev.OriginalStartTime.DateTime));
			// Mapping a non-recurring event onto a pattern turns it into a normal appointment and
			// drops its exceptions.
			AppointmentEventMapper.AssignEventToAppointment(Options, pattern, Calendar.NewEvent("Meeting", Calendar.Day));
			Assert.Equal(AppointmentType.Normal, pattern.Type);
			Assert.Empty(pattern.GetExceptions());
		}

		[Fact]
		public void ProgressApproachesHalfWhileReadingAndCountsPairsTwice() {
			List<double> reports = new List<double>();
			ProgressTracker tracker = new ProgressTracker(x => reports.Add(x.TotalProgress));
			tracker.ReportReadEvents(250);
			tracker.ReportReadEvents(250);
			tracker.ReportReadEvents(1);
			// Each 250-event read closes a tenth of the gap to 0.5: first 0.05, then 0.05 + 0.1 ×
			// 0.45 = 0.095; the one-event read adds no report.
			Assert.Equal(new[] { 0.05, 0.095 }, reports.Select(x => Math.Round(x, 3)));

			tracker.StartSyncStage(0);
			tracker.ReportPairProcessed(false);
			tracker.ReportObjectProcessed(true);
			// The sync stage starts at 0.5 and spends the other half over 501 steps, one per event
			// read; a pair counts two steps and a lone object one, giving 2/501 and then 3/501 of
			// that half.
			Assert.Equal(new[] { 0.5, 0.5 + 0.5 * 2 / 501, 0.5 + 0.5 * 3 / 501 }, reports.Skip(2));
			// Only the object reported true counts as synced; the pair reported false does not.
			Assert.Equal(1, tracker.Detail.SyncedObjectCount);

			ProgressTracker empty = new ProgressTracker(x => reports.Add(x.TotalProgress));
			empty.ReportObjectProcessed(true);
			// With nothing read, one processed object already gives full progress.
			Assert.Equal(1.0, reports.Last());
		}

		[Fact]
		public void SyncInfoDictionaryRoundTripsThroughXml() {
			SynchronizationState state = new SynchronizationState();
			state.DeletedEventInfos.Add("a", "\"1\"");
			state.DeletedEventInfos.Add("b", "\"2\"");
			XmlSerializer serializer = new XmlSerializer(typeof(SynchronizationState));
			StringWriter writer = new StringWriter();
			serializer.Serialize(writer, state);

			SynchronizationState read = (SynchronizationState)serializer.Deserialize(new StringReader(writer.ToString()));

			// The dictionary keeps its entries across the round trip, and the untouched one reads
			// back empty.
			Assert.Equal(state.DeletedEventInfos, read.DeletedEventInfos);
			Assert.Empty(read.UpdatedEventInfos);
			string duplicate = writer.ToString().Replace("Id=\"b\"", "Id=\"a\"");
			// Two entries with the same Id make reading fail, and XmlSerializer reports that
			// failure as InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => serializer.Deserialize(new StringReader(duplicate)));
		}
	}
}
