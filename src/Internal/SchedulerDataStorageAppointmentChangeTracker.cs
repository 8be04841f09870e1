/*
 * Tracks edits in a data storage by handling its changed, deleted and inserting events, plus the
 * appointment property-changing event reached through the internal storage interface. Edits and
 * removals are passed to the base class's AddChangedEvent and AddDeletedEvent. A type change into
 * DeletedOccurrence is also counted as a removal. Inserted normal appointments have their
 * configured sync id and tag fields cleared.
 */
using System;
using System.ComponentModel;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.Internal;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	class SchedulerDataStorageAppointmentChangeTracker : AppointmentChangeTrackerBase {
		public SchedulerDataStorageAppointmentChangeTracker(ISchedulerStorageBase storage, IStorageOptions optionsContext) : base(storage, optionsContext) {
		}
		protected override void SubscribeStorageEvents(ISchedulerStorageBase dataStorage) {
			dataStorage.AppointmentsChanged += OnAppointmentsChanged;
			dataStorage.AppointmentsDeleted += OnAppointmentsDeleted;
			dataStorage.AppointmentInserting += OnAppointmentInserting;
			// The storage must also implement the internal interface, otherwise this cast throws.
			IInternalSchedulerStorageBase baseStorage = (IInternalSchedulerStorageBase)dataStorage;
			baseStorage.AppointmentPropertyChanging += OnAppointmentPropertyChanging;
		}
		protected override void UnsubscribeStorageEvents(ISchedulerStorageBase dataStorage) {
			dataStorage.AppointmentsChanged -= OnAppointmentsChanged;
			dataStorage.AppointmentsDeleted -= OnAppointmentsDeleted;
			dataStorage.AppointmentInserting -= OnAppointmentInserting;
			IInternalSchedulerStorageBase baseStorage = (IInternalSchedulerStorageBase)dataStorage;
			baseStorage.AppointmentPropertyChanging -= OnAppointmentPropertyChanging;
		}

		void OnAppointmentPropertyChanging(object sender, PropertyChangingEventArgs e) {
			AdvPropertyChangingEventArgs advanceEventArgs = e as AdvPropertyChangingEventArgs;
			// Arguments that are not the extended kind carry no old and new values and are
			// ignored.
			if (advanceEventArgs == null) return;
			if (e.PropertyName == "Type") {
				Appointment apt = sender as Appointment;
				AppointmentType newValue = (AppointmentType)advanceEventArgs.NewValue;
				AppointmentType oldValue = (AppointmentType)advanceEventArgs.OldValue;
				// Only a switch from an exception or an occurrence to DeletedOccurrence records a
				// deletion; other type changes are ignored.
				if (newValue == AppointmentType.DeletedOccurrence) {
					if (oldValue == AppointmentType.Exception || oldValue == AppointmentType.OccurrenceInfo) {
						this.AddDeletedEvent(apt);
					}
				}
			}
		}

		/// <summary>
		/// Every object in the arguments is handled. Deleted occurrences are recorded through the
		/// Type change handler instead.
		/// </summary>
		void OnAppointmentsDeleted(object sender, PersistentObjectsEventArgs e) {
			foreach(Appointment apt in e.Objects) {
				if (apt.Type == AppointmentType.DeletedOccurrence || apt.Type == AppointmentType.Exception) continue;
				AddDeletedEvent(apt);
			}
		}
		/// <summary>
		/// Deleted occurrences are skipped here, and AddChangedEvent itself drops appointments
		/// whose sync id is null.
		/// </summary>
		void OnAppointmentsChanged(object sender, PersistentObjectsEventArgs e) {
			foreach(Appointment apt in e.Objects) {
				if (apt.Type == AppointmentType.DeletedOccurrence) continue;
				AddChangedEvent(apt);
			}
		}

		/// <summary>
		/// Only normal appointments are changed. The id and tag fields are set to null when their
		/// names are configured, so the new appointment starts with no sync id or tag.
		/// </summary>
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
