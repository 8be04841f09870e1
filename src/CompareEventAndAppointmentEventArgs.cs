/*
 * Declares a handler delegate that receives a sender and CompareEventAndAppointmentEventArgs.
 */
using System;

namespace DevExpress.XtraScheduler.GoogleCalendar {

	public delegate void CompareEventAndAppointmentEventHandler(Object sender, CompareEventAndAppointmentEventArgs e);
}
