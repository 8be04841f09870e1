/*
 * Declares a public two-value enum, Auto or Manual.
 */
namespace DevExpress.XtraScheduler.GoogleCalendar {
	public enum StateTrackingMode { Auto, Manual }
}
