/*
 * Exercises the sync component's events and options: async sync, the filter, the value hooks,
 * reminder mapping, progress reports, error handling through OnException, and DebugHelper. Most
 * tests start from WithOneOnEachSide, with one event only on the calendar and one appointment only
 * in the storage, so one sync has one pull and one push to make. WithStaleUpdate sets up an update
 * that the calendar refuses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.GoogleCalendar;
using DevExpress.XtraScheduler.GoogleCalendar.Internal;
using Google;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace GoogleCalendarSync.Tests {
	public class HookTests {
		static Calendar WithOneOnEachSide() {
			Calendar calendar = new Calendar();
			calendar.Insert(Calendar.NewEvent("Remote", Calendar.Day));
			calendar.Add("Local", Calendar.Day.AddHours(3));
			return calendar;
		}

		[Fact]
		public async Task SynchronizeAsyncPullsAndPushes() {
			Calendar calendar = WithOneOnEachSide();

			await calendar.Sync.SynchronizeAsync();

			Assert.Equal(new[] { "Local", "Remote" }, calendar.Appointments.Select(x => x.Subject).OrderBy(x => x));
			Assert.Equal(new[] { "Local", "Remote" }, calendar.Events.Select(x => x.Summary).OrderBy(x => x));
			// Each appointment's sync id names an event on the calendar, so the id of the pushed
			// event was written back to its appointment.
			Assert.All(calendar.Appointments, x => Assert.Contains(calendar.Events, e => e.Id == Calendar.SyncId(x)));
		}

		[Fact]
		public void FilterKeepsAppointmentsAndEventsOutOfTheSync() {
			Calendar calendar = WithOneOnEachSide();
			calendar.Insert(Calendar.NewEvent("Hidden", Calendar.Day));
			calendar.Add("Private", Calendar.Day);
			// Cancelling the call for the Private appointment or the Hidden event keeps each on
			// its own side only, as the asserts below show; a call may carry only one side, hence
			// the null-conditional reads.
			calendar.Sync.FilterAppointments += (s, e) => e.Cancel = e.Appointment?.Subject == "Private" || e.Event?.Summary == "Hidden";

			calendar.Sync.Synchronize();

			Assert.Equal(new[] { "Local", "Private", "Remote" }, calendar.Appointments.Select(x => x.Subject).OrderBy(x => x));
			Assert.Equal(new[] { "Hidden", "Local", "Remote" }, calendar.Events.Select(x => x.Summary).OrderBy(x => x));
		}

		[Fact]
		public void ValueHooksCopyExtraValuesEachWay() {
			Calendar calendar = WithOneOnEachSide();
			// As used here, AppointmentValuesRequested fills the event being pushed and
			// EventValuesRequested fills the appointment being pulled.
			calendar.Sync.AppointmentValuesRequested += (s, e) => e.Event.Description = "sent by " + e.Appointment.Subject;
			calendar.Sync.EventValuesRequested += (s, e) => e.Appointment.Description = "taken from " + e.Event.Summary;

			calendar.Sync.Synchronize();

			Assert.Equal("sent by Local", calendar.Events.Single(x => x.Summary == "Local").Description);
			Assert.Equal("taken from Remote", calendar.Find("Remote").Description);
		}

		[Fact]
		public void RemindersComeFromOverridesOrTheCalendarDefaults() {
			Calendar calendar = new Calendar();
			// Turned off so reminders whose alert time has passed still come in; the skip rule is
			// tested separately.
			calendar.Sync.SkipOverdueReminders = false;
			// Sets the calendar's default reminders, which apply to any event whose Reminders has
			// UseDefault true.
			calendar.Service.CalendarList.Update(new CalendarListEntry() { DefaultReminders = new List<EventReminder>() { new EventReminder() { Minutes = 45, Method = "popup" } } }, Calendar.Id).Execute();
			Event overrides = Calendar.NewEvent("Overrides", Calendar.Day);
			overrides.Reminders = new Event.RemindersData() { UseDefault = false, Overrides = new List<EventReminder>() { new EventReminder() { Minutes = 30 }, new EventReminder() { Minutes = 10 } } };
			calendar.Insert(overrides);
			Event defaults = Calendar.NewEvent("Defaults", Calendar.Day);
			defaults.Reminders = new Event.RemindersData() { UseDefault = true };
			calendar.Insert(defaults);

			calendar.Sync.Synchronize();

			Assert.Equal(new[] { 30.0, 10.0 }, calendar.Find("Overrides").Reminders.Select(x => x.TimeBeforeStart.TotalMinutes));
			// The default 45-minute reminder puts the alert 45 minutes before Calendar.Day.
			Assert.Equal(new[] { 45.0 }, calendar.Find("Defaults").Reminders.Select(x => x.TimeBeforeStart.TotalMinutes));
			Assert.Equal(Calendar.Day.AddMinutes(-45), calendar.Find("Defaults").Reminders[0].AlertTime);
		}

		[Fact]
		public void SkipOverdueRemindersTakesOnlyFutureOnes() {
			Calendar calendar = new Calendar();
			Dictionary<string, string> tags = new Dictionary<string, string>();
			// One event starts in 20 minutes, so its 30-minute reminder is already overdue; the
			// other starts in five days.
			foreach(DateTime start in new[] { DateTime.Now.AddMinutes(20), DateTime.Now.AddDays(5) }) {
				Event ev = Calendar.NewEvent(start.ToString("o"), start);
				ev.Reminders = new Event.RemindersData() { UseDefault = false, Overrides = new List<EventReminder>() { new EventReminder() { Minutes = 30, Method = "popup" } } };
				ev = calendar.Insert(ev);
				tags[ev.Id] = ev.ETag;
			}

			calendar.Sync.Synchronize();
			calendar.Sync.Synchronize();

			// Summed reminder minutes per appointment in start order: 0 for the near event, which
			// got no reminder, and 30 for the far one.
			Assert.Equal(new[] { 0.0, 30.0 }, calendar.Appointments.OrderBy(x => x.Start).Select(x => x.Reminders.Sum(r => r.TimeBeforeStart.TotalMinutes)));
			// After two syncs both events keep their ETags and their single 30-minute override, so
			// the skipped reminder was not pushed back as a local removal.
			Assert.All(calendar.Events, x => Assert.Equal((tags[x.Id], 30), (x.ETag, x.Reminders.Overrides.Single().Minutes)));
		}

		[Fact]
		public void ProgressRisesToOneHundredWithTheSyncedCount() {
			Calendar calendar = WithOneOnEachSide();
			List<(int Progress, int Count)> reports = new List<(int, int)>();
			calendar.Sync.ProgressChanged += (s, e) => reports.Add((e.Progress, e.SyncedObjectCount));

			calendar.Sync.Synchronize();

			// Progress never drops: the reports equal their own sorted order.
			Assert.Equal(reports.Select(x => x.Progress).OrderBy(x => x), reports.Select(x => x.Progress));
			// The last report is 100 with two synced objects, the one pull and the one push.
			Assert.Equal((100, 2), reports.Last());
		}

		/// <summary>
		/// A CompareEventAndAppointment handler that changes the event on the calendar makes the
		/// sync's update carry a stale ETag, which the calendar refuses.
		/// </summary>
		static Calendar WithStaleUpdate() {
			Calendar calendar = new Calendar();
			calendar.Insert(Calendar.NewEvent("Stale", Calendar.Day));
			calendar.Sync.Synchronize();
			calendar.Find("Stale").Subject = "Stale changed";
			calendar.Add("Fresh", Calendar.Day);
			// Rewrites the event on the calendar while the sync compares it, so its ETag changes
			// under the sync and the update that follows is refused with PreconditionFailed.
			calendar.Sync.CompareEventAndAppointment += (s, e) => calendar.Update(calendar.Get(e.Event.Id));
			return calendar;
		}

		[Fact]
		public void FailingCallGoesToOnExceptionAndTheSyncGoesOn() {
			Calendar calendar = WithStaleUpdate();
			List<Exception> errors = new List<Exception>();
			calendar.Sync.OnException += (s, e) => {
				errors.Add(e.Exception);
				// Marking the exception handled lets the sync go on, so Fresh is still pushed.
				e.Handled = true;
			};

			calendar.Sync.Synchronize();

			Assert.Equal(System.Net.HttpStatusCode.PreconditionFailed, Assert.IsType<GoogleApiException>(Assert.Single(errors)).HttpStatusCode);
			Assert.Equal(new[] { "Fresh", "Stale" }, calendar.Events.Select(x => x.Summary).OrderBy(x => x));

			Calendar unhandled = WithStaleUpdate();
			// Without a handler the same failure surfaces from Synchronize.
			Assert.Throws<GoogleApiException>(() => unhandled.Sync.Synchronize());
		}

		[Fact]
		public void DebugHelperFeedsInjectedEventsAndCollectsFailedOnes() {
			Calendar calendar = new Calendar();
			Event stale = calendar.Insert(Calendar.NewEvent("Stale", Calendar.Day));
			calendar.Sync.Synchronize();
			// Updating the event gives it a new ETag, so the copy held in stale is now out of
			// date.
			calendar.Update(calendar.Get(stale.Id));
			calendar.Find("Stale").Subject = "Stale changed";
			DebugHelper helper = DebugHelper.Attach(calendar.Sync);
			Event injected = Calendar.NewEvent("Injected", Calendar.Day);
			injected.Id = "injected";
			// The helper feeds these events to the sync as if read from the calendar: stale with
			// its old ETag, and an event the calendar never had.
			helper.InjectEvents(new[] { stale, injected });

			calendar.Sync.Synchronize();

			// Injected becomes an appointment but is never written to the calendar, while the
			// change to Stale doesn't reach the calendar and its event is collected as failed.
			Assert.Equal(new[] { "Injected", "Stale changed" }, calendar.Appointments.Select(x => x.Subject).OrderBy(x => x));
			Assert.Equal(stale.Id, Assert.Single(helper.CollectedErrorEvents).Id);
			Assert.Equal("Stale", Assert.Single(calendar.Events).Summary);
		}

		[Fact]
		public void ComponentJoinsItsContainer() {
			Container container = new Container();
			DXGoogleCalendarSync sync = new DXGoogleCalendarSync(container);
			// Constructing the component with a container adds it to that container.
			Assert.Same(sync, Assert.Single(container.Components.Cast<IComponent>()));
		}
	}
}
