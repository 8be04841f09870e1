/*
 * Turns sync events into one progress value: reading events moves it toward 0.5, and processing
 * moves it from 0.5 to 1.0. Each report calls the Progress callback with the shared Detail object.
 */
using System;

namespace DevExpress.XtraScheduler.GoogleCalendar {
	enum SyncProgressStage { ObtainEvents, Sync, Done }
}

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	class ProgressTracker {
		public ProgressTracker(Action<SyncProgressDetail> progress) {
			Detail = new SyncProgressDetail();
			Progress = progress;
		}

		public Action<SyncProgressDetail> Progress { get; set; }
		public SyncProgressDetail Detail { get; set; }

		public void StartObtainEventsStage() {
			Detail.Stage = SyncProgressStage.ObtainEvents;
			Progress(Detail);
		}

		public void StartSyncStage(int totalObjectCount) {
			Detail.Stage = SyncProgressStage.Sync;
			Detail.TotalProgress = 0.5;
			Detail.ProcessedObjectCount = 0;
			Progress(Detail);
		}

		public void Done() {
			Detail.Stage = SyncProgressStage.Done;
			Detail.TotalProgress = 1.0;
			Progress(Detail);
		}

		public void ReportReadEvents(int count) {
			Detail.EventReadCount += count;
			// Each page closes a tenth or less of the gap to 0.5, so the value never reaches it.
			// For example, with pages of 250 events: page one gives 250/250=1, raised to 10, so
			// progress goes from 0 to 0.05. Page two gives 500/250=2, also raised to 10, so
			// progress goes to 0.05+0.45/10=0.095. An empty page also uses 10.
			int sumCount = (count == 0) ? 1 : (Detail.EventReadCount / count);
			sumCount = Math.Max(sumCount, 10);
			int oldProgressPercent = (int)(Detail.TotalProgress * 100);
			Detail.TotalProgress += (0.5 - Detail.TotalProgress) / sumCount;
			// The callback runs only when the whole percent changes, which keeps calls down when
			// there are many small pages.
			if (oldProgressPercent != (int)(Detail.TotalProgress * 100))
				Progress(Detail);
		}
		public void ReportPairProcessed(bool wasSynced) {
			// Counts two objects, an appointment and its event, but adds at most one to
			// SyncedObjectCount.
			ReportObjectProcessed(wasSynced, 2);
		}
		public void ReportObjectProcessed(bool wasSynced) {
			ReportObjectProcessed(wasSynced, 1);
		}
		void ReportObjectProcessed(bool wasSynced, int objCount) {
			if (wasSynced)
				Detail.SyncedObjectCount++;
			Detail.ProcessedObjectCount += objCount;
			// For example, 100 of 500 read events processed gives 0.5+0.5*100/500=0.6. Min keeps
			// it at or below 1.0, also when EventReadCount is 0 and the division yields infinity.
			Detail.TotalProgress = Math.Min(1.0, 0.5 + 0.5 * Detail.ProcessedObjectCount / Detail.EventReadCount);
			Progress(Detail);
		}
	}
}
