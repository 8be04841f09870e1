/*
 * Checks one sync in each direction and the state after it, using the Calendar helper, which joins
 * a storage to a calendar service through DXGoogleCalendarSync. Each test seeds one side, calls
 * Synchronize, then reads both sides back. The pull test compares appointment fields with the
 * source events. The push test reads the event's extended properties and then pulls them into a
 * second storage. The update and delete tests check that a change made on either side between
 * syncs reaches the other.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DevExpress.XtraScheduler;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace GoogleCalendarSync.Tests {
	public class BasicSyncTests {
		[Fact]
		public void PullTurnsEventsIntoAppointments() {
			Calendar calendar = new Calendar();
			Event timed = Calendar.NewEvent("Review", Calendar.Day);
			timed.Description = "Q1 figures";
			timed.Location = "Room 4";
			// The IANA zone name set here comes back on the appointment as the Windows zone id
			// asserted below.
			timed.Start.TimeZone = timed.End.TimeZone = "Europe/Berlin";
			// Reassigned so timed carries the Id and ETag the service gave it, which the
			// appointment must keep as its sync id and tag.
			timed = calendar.Insert(timed);
			// An all-day event carries Date strings instead of DateTime, and its end date is
			// exclusive, so this is a one-day event.
			Event allDay = calendar.Insert(new Event() { Summary = "Holiday", Start = new EventDateTime() { Date = "2030-03-05" }, End = new EventDateTime() { Date = "2030-03-06" } });

			calendar.Sync.Synchronize();

			Appointment review = calendar.Find("Review");
			Assert.Equal(("Q1 figures", "Room 4", Calendar.Day, Calendar.Day.AddHours(1), false), (review.Description, review.Location, review.Start, review.End, review.AllDay));
			Assert.Equal("W. Europe Standard Time", review.TimeZoneId);
			Assert.Equal((timed.Id, timed.ETag), (Calendar.SyncId(review), Calendar.SyncTag(review)));
			Appointment holiday = calendar.Find("Holiday");
			// The all-day event becomes an AllDay appointment running from midnight to the next
			// midnight.
			Assert.Equal((true, new DateTime(2030, 3, 5), new DateTime(2030, 3, 6)), (holiday.AllDay, holiday.Start, holiday.End));
			Assert.Equal(allDay.Id, Calendar.SyncId(holiday));
			// Both ETags are unchanged and in list order, so pulling wrote nothing back to the
			// calendar.
			Assert.Equal(new[] { timed.ETag, allDay.ETag }, calendar.Events.Select(x => x.ETag));
		}

		[Fact]
		public void PushTurnsAppointmentsIntoEventsAndBack() {
			Calendar calendar = new Calendar();
			// Price is mapped as decimal and Note below is not; both are pushed, but only the
			// mapped one is read back as a value.
			calendar.Storage.Appointments.CustomFieldMappings.Add(new MappingBase("Price", typeof(decimal)));
			Appointment apt = calendar.Add("Lunch", Calendar.Day);
			apt.LabelKey = 2;
			apt.StatusKey = 1;
			apt.ResourceIds.Add(5);
			apt.CustomFields["Price"] = 12.5m;
			apt.CustomFields["Note"] = "unmapped";
			Reminder reminder = apt.CreateNewReminder();
			reminder.TimeBeforeStart = TimeSpan.FromMinutes(15);
			apt.Reminders.Add(reminder);

			calendar.Sync.Synchronize();

			Event ev = Assert.Single(calendar.Events);
			Assert.Equal(("Lunch", Calendar.Day), (ev.Summary, ev.Start.DateTime));
			Assert.Equal((ev.Id, ev.ETag), (Calendar.SyncId(apt), Calendar.SyncTag(apt)));
			var properties = ev.ExtendedProperties.Private__;
			// Standard fields go under dx_ keys and custom fields under dxx_ keys, mapped or not,
			// all written as strings.
			Assert.Equal(("2", "1", "12.5", "unmapped"), (properties["dx_LabelKey"], properties["dx_StatusKey"], properties["dxx_Price"], properties["dxx_Note"]));
			// Resource ids travel as an XML document whose text is the single id.
			Assert.Equal("5", XElement.Parse(properties["dx_ResourceIds"]).Value);
			EventReminder popup = Assert.Single(ev.Reminders.Overrides);
			// A 15-minute reminder becomes one popup override, and UseDefault is turned off so the
			// calendar's default reminders don't also apply.
			Assert.Equal((15, "popup", false), (popup.Minutes, popup.Method, ev.Reminders.UseDefault));

			// A second storage on the same service pulls the pushed event; because it maps Price
			// too, that value returns as decimal, while the unmapped Note stays null.
			Calendar other = new Calendar(service: calendar.Service);
			other.Storage.Appointments.CustomFieldMappings.Add(new MappingBase("Price", typeof(decimal)));
			other.Sync.Synchronize();
			Appointment pulled = Assert.Single(other.Appointments);
			Assert.Equal((2, 1, 5, 12.5m), ((int)pulled.LabelKey, (int)pulled.StatusKey, (int)pulled.ResourceId, (decimal)pulled.CustomFields["Price"]));
			Assert.Null(pulled.CustomFields["Note"]);

			// An all-day date is written in the Gregorian calendar whatever the current culture.
			Appointment holiday = calendar.Add("Holiday", Calendar.Day.Date);
			holiday.AllDay = true;
			holiday.End = Calendar.Day.Date.AddDays(1);
			CultureInfo culture = CultureInfo.CurrentCulture;
			// th-TH uses the Thai Buddhist calendar by default, so formatting dates with the
			// current culture would give a different year; the finally restores the culture for
			// later code.
			CultureInfo.CurrentCulture = new CultureInfo("th-TH");
			try {
				calendar.Sync.Synchronize();
			} finally {
				CultureInfo.CurrentCulture = culture;
			}
			Event holidayEvent = calendar.Get(Calendar.SyncId(holiday));
			// Start is the date of Calendar.Day and End the next day, both in yyyy-MM-dd form.
			Assert.Equal(("2030-03-04", "2030-03-05"), (holidayEvent.Start.Date, holidayEvent.End.Date));
		}

		[Fact]
		public void UpdateCarriesEachSideChangeToTheOther() {
			Calendar calendar = new Calendar();
			calendar.Insert(Calendar.NewEvent("Remote", Calendar.Day));
			calendar.Insert(Calendar.NewEvent("Local", Calendar.Day.AddDays(1)));
			calendar.Sync.Synchronize();
			Event remote = calendar.Events.Single(x => x.Summary == "Remote");
			remote.Summary = "Remote changed";
			// Changes the event on the calendar so the next sync has a remote edit and a local
			// edit to carry at the same time.
			calendar.Update(remote);
			calendar.Find("Local").Subject = "Local changed";

			calendar.Sync.Synchronize();

			Assert.Equal(new[] { "Local changed", "Remote changed" }, calendar.Appointments.Select(x => x.Subject).OrderBy(x => x));
			Assert.Equal(new[] { "Local changed", "Remote changed" }, calendar.Events.Select(x => x.Summary).OrderBy(x => x));
			var tags = calendar.Events.Select(x => x.ETag).ToList();
			// A further sync with nothing changed must leave every ETag as it was, so nothing is
			// pushed again.
			calendar.Sync.Synchronize();
			Assert.Equal(tags, calendar.Events.Select(x => x.ETag));
		}

		[Fact]
		public void DeleteOnEitherSideRemovesTheOther() {
			Calendar calendar = new Calendar();
			Event local = calendar.Insert(Calendar.NewEvent("Deleted locally", Calendar.Day));
			Event remote = calendar.Insert(Calendar.NewEvent("Deleted remotely", Calendar.Day));
			calendar.Sync.Synchronize();
			calendar.Find("Deleted locally").Delete();
			// Deletes straight through the service so the sync sees a remote deletion.
			calendar.Service.Events.Delete(Calendar.Id, remote.Id).Execute();

			calendar.Sync.Synchronize();

			Assert.Empty(calendar.Appointments);
			Assert.Empty(calendar.Events);
			// The locally deleted appointment cancels its event: the list no longer shows it, but
			// Get still returns it with status cancelled.
			Assert.Equal("cancelled", calendar.Get(local.Id).Status);
		}
	}
}
