/*
 * Change tracker for a null storage. Its subscribe and unsubscribe do nothing, so no storage event
 * is recorded, and the dictionaries change only through Assign and the base clean-up methods.
 */
namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	using DevExpress.XtraScheduler;
	using DevExpress.XtraScheduler.Internal;
	class EmptyAppointmentChangeTracker : AppointmentChangeTrackerBase {
		public EmptyAppointmentChangeTracker(ISchedulerStorageBase storage) : base(storage, null) { }
		protected override void SubscribeStorageEvents(ISchedulerStorageBase dataStorage) { }
		protected override void UnsubscribeStorageEvents(ISchedulerStorageBase dataStorage) { }
	}
}
