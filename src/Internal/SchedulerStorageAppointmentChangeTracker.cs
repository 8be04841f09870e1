/*
 * Tracks edits in a SchedulerStorageBase through its inserting, changed and deleted events,
 * passing on only appointments that already have a non-empty sync id. Inserted normal appointments
 * have their configured sync id and tag fields cleared, the same way the data-storage tracker
 * does.
 */
using System;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.Native;
using DevExpress.XtraScheduler.Internal;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	class SchedulerStorageAppointmentChangeTracker : AppointmentChangeTrackerBase {
		public SchedulerStorageAppointmentChangeTracker(ISchedulerStorageBase storage, IStorageOptions optionsContext) : base(storage, optionsContext) {
		}
		protected override void SubscribeStorageEvents(ISchedulerStorageBase dataStorage) {
			dataStorage.AppointmentInserting += OnAppointmentInserting;
			dataStorage.AppointmentsChanged += OnAppointmentsChanged;
			dataStorage.AppointmentsDeleted += OnAppointmentsDeleted;
		}
		protected override void UnsubscribeStorageEvents(ISchedulerStorageBase dataStorage) {
			dataStorage.AppointmentsChanged -= OnAppointmentsChanged;
			dataStorage.AppointmentsDeleted -= OnAppointmentsDeleted;
			dataStorage.AppointmentInserting -= OnAppointmentInserting;
		}

		void OnAppointmentsDeleted(object sender, PersistentObjectsEventArgs e) {
			foreach(Appointment apt in e.Objects) {
				// Appointments with a null or empty sync id are ignored here. Others of any type,
				// deleted occurrences included, are passed to AddDeletedEvent.
				string gId = AppointmentHelper.GetSyncId(apt, OptionsContext);
				if (!string.IsNullOrEmpty(gId)) {
					if (apt.Type == AppointmentType.Exception)
						AddDeletedEvent(apt);
					AddDeletedEvent(apt);
				}
			}
		}
		void OnAppointmentsChanged(object sender, PersistentObjectsEventArgs e) {
			foreach(Appointment apt in e.Objects) {
				string gId = AppointmentHelper.GetSyncId(apt, OptionsContext);
				// Deleted occurrences are not recorded as changes, and neither are appointments
				// without a sync id.
				if ((apt.Type != AppointmentType.DeletedOccurrence) && !string.IsNullOrEmpty(gId)) {
					AddChangedEvent(apt);
				}
			}
		}
		void OnAppointmentInserting(object sender, PersistentObjectCancelEventArgs e) {
			Appointment apt = e.Object as Appointment;
			if (apt.Type != AppointmentType.Normal)
				return;
			if (!string.IsNullOrEmpty(this.OptionsContext.CustomFieldIdPropertyName))
				apt.CustomFields[this.OptionsContext.CustomFieldIdPropertyName] = null;
			if (!string.IsNullOrEmpty(this.OptionsContext.CustomFieldETagPropertyName))
				apt.CustomFields[this.OptionsContext.CustomFieldETagPropertyName] = null;
		}
	}
}
