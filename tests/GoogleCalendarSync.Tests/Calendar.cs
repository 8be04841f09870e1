/*
 * Test helper that pairs a storage with a calendar service under one DXGoogleCalendarSync, set to
 * manual state tracking and to the calendar id "primary". It wraps the service calls and
 * appointment edits the tests repeat. Passing another helper's Service lets a second helper sync
 * the same calendar into a separate storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.GoogleCalendar;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoogleCalendarSync.Tests {
	/// <summary>
	/// One calendar in the CalendarService stand-in, a storage, and the component joined to both
	/// as the README's example joins them.
	/// </summary>
	class Calendar {
		public const string Id = "primary";
		public static readonly DateTime Day = new DateTime(2030, 3, 4, 10, 0, 0);

		public Calendar(ISchedulerStorageBase storage = null, CalendarService service = null) {
			Storage = storage ?? new SchedulerStorage();
			Service = service ?? new CalendarService();
			Sync = new DXGoogleCalendarSync() { StateTrackingMode = StateTrackingMode.Manual, Storage = Storage, CalendarService = Service, CalendarId = Id };
		}

		public ISchedulerStorageBase Storage { get; }
		public CalendarService Service { get; }
		public DXGoogleCalendarSync Sync { get; }
		/// <summary>
		/// Builds a new list on each read, a snapshot of Items that later syncs don't alter.
		/// </summary>
		public List<Appointment> Appointments { get { return Storage.Appointments.Items.ToList(); } }
		/// <summary>
		/// Queries the service on each access, so it reflects the calendar as it is now.
		/// </summary>
		public List<Event> Events { get { return Service.Events.List(Id).Execute().Items.ToList(); } }

		public Event Insert(Event ev) {
			return Service.Events.Insert(ev, Id).Execute();
		}
		public Event Get(string eventId) {
			return Service.Events.Get(Id, eventId).Execute();
		}
		public Event Update(Event ev) {
			return Service.Events.Update(ev, Id, ev.Id).Execute();
		}
		/// <summary>
		/// Builds a one-hour normal appointment and stores it, so it counts as a local addition on
		/// the next sync.
		/// </summary>
		public Appointment Add(string subject, DateTime start) {
			Appointment apt = Storage.CreateAppointment(AppointmentType.Normal);
			apt.Subject = subject;
			apt.Start = start;
			apt.End = start.AddHours(1);
			Storage.Appointments.Add(apt);
			return apt;
		}
		public Appointment Find(string subject) {
			// Single throws unless exactly one stored appointment has that subject.
			return Appointments.Single(x => x.Subject == subject);
		}

		public static Event NewEvent(string summary, DateTime start) {
			return new Event() { Summary = summary, Start = new EventDateTime() { DateTime = start }, End = new EventDateTime() { DateTime = start.AddHours(1) } };
		}
		/// <summary>
		/// The sync keeps an event's id in the gId custom field and its ETag in etag; both read
		/// null on an appointment that was never synced.
		/// </summary>
		public static string SyncId(Appointment apt) {
			return (string)apt.CustomFields["gId"];
		}
		public static string SyncTag(Appointment apt) {
			return (string)apt.CustomFields["etag"];
		}
	}
}
