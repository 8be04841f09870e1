/*
 * Declares a two-value enum, Edit or New, and a handler delegate taking ConflictDetectedEventArgs.
 */
namespace DevExpress.XtraScheduler.GoogleCalendar {
	public enum ConflictOperationType { Edit, New }

	public delegate void ConflictDetectedEventHandler(object sender, ConflictDetectedEventArgs e);
}
