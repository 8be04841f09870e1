/*
 * Records which synced appointments were edited or removed in a scheduler storage. Each entry is
 * keyed by sync id and holds the latest sync tag, so a later sync can tell what to send. A factory
 * picks a subclass by storage kind, and each subclass wires storage events to AddChangedEvent and
 * AddDeletedEvent, which fill the two dictionaries and raise StateChanged. Reset, MarkProcessed
 * and CleanDeletedEvents empty the dictionaries as work is done, and Assign swaps in a saved
 * state's dictionaries. Suspend and Resume detach and reattach the handlers, while Dispose
 * detaches them for good.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraScheduler.Internal;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	abstract class AppointmentChangeTrackerBase {
		ISchedulerStorageBase storage;

		#region factory
		/// <summary>
		/// A null storage gets the tracker whose subscribe methods do nothing, because the base
		/// constructor subscribes at once and the other subclasses would dereference the storage.
		/// Any non-null storage not derived from SchedulerStorageBase goes to the data-storage
		/// tracker.
		/// </summary>
		public static AppointmentChangeTrackerBase Create(ISchedulerStorageBase storage, IStorageOptions optionsContext) {
			if (storage == null)
				return new EmptyAppointmentChangeTracker(storage);
			if (storage is SchedulerStorageBase) {
				return new SchedulerStorageAppointmentChangeTracker(storage, optionsContext);
			}
			else {
				return new SchedulerDataStorageAppointmentChangeTracker(storage, optionsContext);
			}
		}
		#endregion
		
		#region abstract functions
		protected abstract void SubscribeStorageEvents(ISchedulerStorageBase dataStorage);
		protected abstract void UnsubscribeStorageEvents(ISchedulerStorageBase dataStorage);
		#endregion

		#region constructors
		public AppointmentChangeTrackerBase(ISchedulerStorageBase storage, IStorageOptions optionsContext) {
			this.storage = storage;
			this.OptionsContext = optionsContext;
			// This runs the subclass override before the subclass constructor body, so an override
			// must not depend on fields that a subclass constructor sets.
			SubscribeStorageEvents(storage);
		}
		#endregion

		#region properties
		protected IStorageOptions OptionsContext { get; private set; }
		public EventSynchronizationInfoDictionary ChangedEvents { get; private set; } = new EventSynchronizationInfoDictionary();
		public EventSynchronizationInfoDictionary DeletedEvents { get; private set; } = new EventSynchronizationInfoDictionary();
		public DateTime LastSyncDate { get; set; } = DateTime.MinValue;
		#endregion

		public event EventHandler StateChanged;

		public void Reset() {
			this.ChangedEvents.Clear();
			this.DeletedEvents.Clear();
			RaiseStateChanged();
		}
		public void Dispose() {
			if (storage != null)
				UnsubscribeStorageEvents(storage);
			storage = null;
		}
		public void Suspend() {
			if (storage != null)
				UnsubscribeStorageEvents(storage);
		}
		/// <summary>
		/// Each Resume adds the handlers again, so calling it without a matching Suspend makes
		/// every storage event record twice. After Dispose, both Suspend and Resume do nothing.
		/// </summary>
		public void Resume() {
			if (storage != null)
				SubscribeStorageEvents(storage);
		}
		/// <summary>
		/// Replaces both dictionaries with the ones held by the saved state, so later edits go into
		/// the state's own objects. The old ones are cleared first unless the state already holds
		/// them.
		/// </summary>
		public void Assign(SynchronizationState state) {
			if (state.UpdatedEventInfos != ChangedEvents && state.DeletedEventInfos != DeletedEvents)
				Reset();
			ChangedEvents = state.UpdatedEventInfos;
			DeletedEvents = state.DeletedEventInfos;
			LastSyncDate = state.LastSyncDate;
		}
		/// <summary>
		/// Removes the id from at most one dictionary, checking the changed set first.
		/// </summary>
		public void MarkProcessed(string gId) {
			if (ChangedEvents.ContainsKey(gId))
				ChangedEvents.Remove(gId);
			else if (DeletedEvents.ContainsKey(gId))
				DeletedEvents.Remove(gId);
		}

		public void CleanDeletedEvents(HashSet<string> eventIdToCleanSet) {
			foreach (string id in eventIdToCleanSet)
				DeletedEvents.Remove(id);
		}

		#region add
		protected void AddChangedEvent(Appointment appointment) {
			string gId = AppointmentHelper.GetSyncId(appointment, OptionsContext);
			if (gId == null)
				return;
			string eTag = AppointmentHelper.GetSyncTag(appointment, OptionsContext);
			// An occurrence or exception whose sync id equals its pattern's has no id of its own
			// and is not recorded.
			if (appointment.Type == AppointmentType.OccurrenceInfo || appointment.Type == AppointmentType.Exception) {
				if (gId == AppointmentHelper.GetSyncId(appointment.RecurrencePattern, OptionsContext))
					return;
			}
			AddEventCore(gId, eTag, ChangedEvents);
			RaiseStateChanged();
		}
		protected void AddDeletedEvent(Appointment appointment) {
			string gId = AppointmentHelper.GetSyncId(appointment, OptionsContext);
			if (gId == null)
				return;
			string eTag = AppointmentHelper.GetSyncTag(appointment, OptionsContext);
			if (appointment.Type == AppointmentType.OccurrenceInfo || appointment.Type == AppointmentType.Exception) {
				if (gId == AppointmentHelper.GetSyncId(appointment.RecurrencePattern, OptionsContext))
					return;
			}
			// After this, a deleted id is only in the deleted set and no longer among the changes.
			RemoveFromChanged(gId);
			AddEventCore(gId, eTag, DeletedEvents);
			RaiseStateChanged();
		}
		/// <summary>
		/// Inserts or overwrites, so the latest tag wins and repeated edits of one event keep a
		/// single entry.
		/// </summary>
		protected void AddEventCore(string gId, string eTag, Dictionary<string, string> cache) {
			if (cache.ContainsKey(gId))
				cache[gId] = eTag;
			else
				cache.Add(gId, eTag);
		}
		#endregion


		void RemoveFromChanged(string gId) {
			ChangedEvents.Remove(gId);
		}

		void RaiseStateChanged() {
			if (this.StateChanged == null) return;
			this.StateChanged(this, EventArgs.Empty);
		}
	}
}
