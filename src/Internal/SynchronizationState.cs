/*
 * Holds the last sync time and two id-to-eTag maps, one for updated and one for deleted events,
 * which XmlSerializer can write through EventSynchronizationInfoDictionary.
 */
using System;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	public class SynchronizationState {
		public SynchronizationState() {
			this.DeletedEventInfos = new EventSynchronizationInfoDictionary();
			this.UpdatedEventInfos = new EventSynchronizationInfoDictionary();
			// A new state starts with empty maps and DateTime.MinValue as its last sync time.
			this.LastSyncDate = DateTime.MinValue;
		}
		/// <summary>
		/// Takes the tracker's ChangedEvents and DeletedEvents as its updated and deleted maps.
		/// </summary>
		internal SynchronizationState(AppointmentChangeTrackerBase tracker) {
			this.LastSyncDate = tracker.LastSyncDate;
			this.UpdatedEventInfos = tracker.ChangedEvents;
			this.DeletedEventInfos = tracker.DeletedEvents;
		}

		public EventSynchronizationInfoDictionary DeletedEventInfos { get; set; }
		public EventSynchronizationInfoDictionary UpdatedEventInfos { get; set; }

		public DateTime LastSyncDate { get; set; }

		/// <summary>
		/// Clears both maps but leaves LastSyncDate as it is.
		/// </summary>
		public void Reset() {
			this.DeletedEventInfos.Clear();
			this.UpdatedEventInfos.Clear();
		}
	}
}
