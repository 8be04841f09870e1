/*
 * Declares a second handler delegate with the same ObjectValuesRequestedEventArgs signature.
 */
using Google.Apis.Calendar.v3.Data;

namespace DevExpress.XtraScheduler.GoogleCalendar {
	public delegate void EventValueRequestedEventHandler(object sender, ObjectValuesRequestedEventArgs e);
}
