/*
 * Declares the handler type that DebugHelper attaches to a synchronizer's OnException.
 */
namespace DevExpress.XtraScheduler.GoogleCalendar {
	public delegate void OnExceptionEventHandler(object sender, SynchronizationExceptionEventArgs e);
}
