/*
 * A test helper. Attach sets it as the synchronizer's DebugHelper and subscribes to OnException,
 * marking every synchronization exception handled; Dispose removes that handler. CollectEvents
 * records events by id. CollectErrorEvent then keeps only events recorded that way, together with
 * their series pattern when it was recorded too. InjectEvents stores an event sequence in
 * InjectedEvents.
 */
using System;
using System.Linq;
using Google.Apis.Calendar.v3.Data;
using System.Collections.Generic;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	public class DebugHelper : IDisposable {
		public static DebugHelper Attach(DXGoogleCalendarSync sync) {
			DebugHelper helper = new DebugHelper();
			sync.DebugHelper = helper;
			helper.RegisterExceptionHandler(sync);
			return helper;
		}
		/// <summary>
		/// Builds a new list on each read, in the dictionary's enumeration order.
		/// </summary>
		public List<Event> CollectedErrorEvents { get { return CollectedErrorEventsIdCache.Values.ToList(); } }

		internal List<Event> Events { get; } = new List<Event>();
		Dictionary<string, Event> CollectedErrorEventsIdCache { get; } = new Dictionary<string, Event>();
		/// <summary>
		/// Maps id to event for every event passed to CollectEvents; CollectErrorEvent uses it to
		/// ignore unknown ids and to find pattern events.
		/// </summary>
		Dictionary<string, Event> ReverseEventIdCache { get; } = new Dictionary<string, Event>();
		internal IEnumerable<Event> InjectedEvents { get; set; }

		DXGoogleCalendarSync Synchronizer { get; set; }

		public void InjectEvents(IEnumerable<Event> events) {
			this.InjectedEvents = events;
		}

		internal void CollectErrorEvent(Event gEvent) {
			// An error for an event that was never collected is ignored.
			if (!ReverseEventIdCache.ContainsKey(gEvent.Id))
				return;

			if (!string.IsNullOrEmpty(gEvent.RecurringEventId)) {
				Event patternEvent = null;
				// The pattern is recorded before the occurrence; both are skipped if their id is
				// already recorded.
				if (ReverseEventIdCache.TryGetValue(gEvent.RecurringEventId, out patternEvent))
					CollectErrorEvent(gEvent.RecurringEventId, patternEvent);
			}
			CollectErrorEvent(gEvent.Id, gEvent);
		}

		internal void CollectEvents(IEnumerable<Event> events) {
			foreach(var gEvent in events) {
				var id = gEvent.Id;
				// For duplicate ids the first event wins, and Events keeps it once.
				if (!ReverseEventIdCache.ContainsKey(id)) {
					this.Events.Add(gEvent);
					ReverseEventIdCache.Add(id, gEvent);
				}
			}
		}

		public void Dispose() {
			Synchronizer.OnException -= this.OnSyncException;
		}

		void OnSyncException(object sender, SynchronizationExceptionEventArgs e) {
			// Marking every exception handled is what lets a debug run continue past failing
			// events.
			e.Handled = true;
		}

		void CollectErrorEvent(string id, Event gEvent) {
			if (CollectedErrorEventsIdCache.ContainsKey(id))
				return;
			CollectedErrorEventsIdCache.Add(id, gEvent);
		}

		void RegisterExceptionHandler(DXGoogleCalendarSync sync) {
			sync.OnException += this.OnSyncException;
			Synchronizer = sync;
		}
	}
}
