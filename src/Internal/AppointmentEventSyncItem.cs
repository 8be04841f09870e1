/*
 * Pairs one scheduler Appointment with one Google Event and, for a recurring series, gathers the
 * related pieces: occurrence pairs in Exceptions, extra exception events in NewEventExceptions,
 * and events to bring back in RestoreExceptions. CloneChangedOccurrence swaps each occurrence's
 * appointment for a copy and records its original start. ReplaceEventIds then refreshes every
 * stored event through a caller-supplied lookup by id. It also writes each refreshed ETag onto the
 * occurrence appointments, so the lookup must return the events as they now exist on the server.
 */
using System;
using System.Collections.Generic;
using Google.Apis.Calendar.v3.Data;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	using DevExpress.XtraScheduler.Native;

	internal class AppointmentEventSyncItem {
		/// <summary>
		/// All three lists start empty, so the Register methods and ReplaceEventIds never see null.
		/// </summary>
		public AppointmentEventSyncItem(Appointment apt, Event ev, TimeZoneEngine tze) {
			this.Event = ev;
			this.Appointment = apt;
			this.TimeZoneEngine = tze;
			this.Exceptions = new List<AppointmentEventSyncItem>();
			this.NewEventExceptions = new List<Event>();
			this.RestoreExceptions = new List<Event>();
		}

		public Appointment Appointment { get; private set; }
		/// <summary>
		/// Set only by CloneChangedOccurrence; after that it is the same object as Appointment.
		/// </summary>
		public Appointment AppointmentClone { get; private set; }
		/// <summary>
		/// Set only by CloneChangedOccurrence, from the event's OriginalStartTime converted to
		/// operation time; DateTime.MinValue if that time is null.
		/// </summary>
		DateTime OriginalStart { get; set; }
		public Event Event { get; private set; }
		TimeZoneEngine TimeZoneEngine { get; set; }
		public List<AppointmentEventSyncItem> Exceptions { get; private set; }
		public List<Event> NewEventExceptions { get; private set; }
		public List<Event> RestoreExceptions { get; private set; }

		/// <summary>
		/// Replaces both sides of the pair; the three lists are left as they are.
		/// </summary>
		public void SetPattern(Appointment apt, Event gEvent) {
			this.Appointment = apt;
			this.Event = gEvent;
		}

		public void RegisterException(AppointmentEventSyncItem syncItem) {
			this.Exceptions.Add(syncItem);
		}
		public void RegisterException(Event gEvent) {
			this.NewEventExceptions.Add(gEvent);
		}

		public void RegisterShouldRestoreException(Event gEvent) {
			this.RestoreExceptions.Add(gEvent);
		}

		/// <summary>
		/// Runs over occurrence items only, not this item. Afterwards each item's Appointment is
		/// the copy, so later changes to it leave the appointment first registered untouched.
		/// </summary>
		public void CloneChangedOccurrence() {
			foreach (var occurrenceSync in Exceptions) {
				Appointment clone = occurrenceSync.Appointment.Copy();
				occurrenceSync.AppointmentClone = clone;
				occurrenceSync.Appointment = clone;
				occurrenceSync.OriginalStart = EventHelper.GetDateTime(occurrenceSync.Event.OriginalStartTime, TimeZoneEngine);
			}
		}

		/// <summary>
		/// Events without an ETag, such as cancelled ones built by EventHelper.CreateExDateEvent,
		/// are kept as they are, because they have no server copy to fetch. Every other event is
		/// replaced by getEvent(Id). Each list is rebuilt rather than edited while it is being
		/// enumerated.
		/// </summary>
		public void ReplaceEventIds(Func<string, Event> getEvent, IStorageOptions optionsContext) {
			List<Event> list = new List<Event>();
			foreach(var change in this.NewEventExceptions) {
				Event changeGEvent = EventHelper.IsExceptionDateEvent(change) ? change : getEvent(change.Id);
				list.Add(changeGEvent);
			}
			this.NewEventExceptions = list;

			list = new List<Event>();
			foreach(var restoreEvent in this.RestoreExceptions) {
				Event invalidatedEvent = EventHelper.IsExceptionDateEvent(restoreEvent) ? restoreEvent : getEvent(restoreEvent.Id);
				list.Add(invalidatedEvent);
			}
			this.RestoreExceptions = list;

			foreach (var exception in this.Exceptions) {
				Event gEvent = exception.Event;
				gEvent = EventHelper.IsExceptionDateEvent(gEvent) ? gEvent : getEvent(gEvent.Id);
				// The occurrence's stored version tag and its pair are set from the fetched event.
				exception.Appointment.SetSyncTag(optionsContext, gEvent.ETag);
				exception.Event = gEvent;
			}
		}
	}
}
