/*
 * A progress snapshot that ProgressTracker updates in place and passes, as the same instance, to
 * its callback on each report.
 */
namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	class SyncProgressDetail {
		internal int EventReadCount { get; set; }

		internal int ProcessedObjectCount { get; set; }
		public int SyncedObjectCount { get; set; }

		internal SyncProgressStage Stage { get; set; }
		public double TotalProgress { get; internal set; }
	}
}
