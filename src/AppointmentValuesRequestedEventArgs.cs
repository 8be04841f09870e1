/*
 * Declares a handler delegate that receives a sender and ObjectValuesRequestedEventArgs.
 */
using Google.Apis.Calendar.v3.Data;

namespace DevExpress.XtraScheduler.GoogleCalendar {
	public delegate void AppointmentValuesRequestedEventHandler(object sender, ObjectValuesRequestedEventArgs e);
}
