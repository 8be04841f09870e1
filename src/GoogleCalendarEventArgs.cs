/*
 * Event-argument types that carry a scheduler appointment and/or a Google Calendar event, plus
 * progress or exception data, for synchronization events. Most properties can only be set inside
 * the assembly, while the writable flags (GoogleEventIsValid, Handled, IsEqual) let a handler pass
 * a decision back to the code that raised the event.
 */
using Google.Apis.Calendar.v3.Data;
using System;

namespace DevExpress.XtraScheduler.GoogleCalendar {
    public class ProgressChangedEventArgs : EventArgs {
        /// <summary>
        /// The setters are internal, so outside handlers can read these values but not change them.
        /// </summary>
        public int Progress { get; internal set; }
        public int SyncedObjectCount { get; internal set; }
    }
    public class ConflictDetectedEventArgs {
        internal ConflictDetectedEventArgs(Appointment apt, Event ev, ConflictOperationType synchronizationType) {
            Appointment = apt;
            Event = ev;
            ConflictOperationType = synchronizationType;
            // The event starts out valid, so a handler has to opt out explicitly by setting this
            // to false.
            GoogleEventIsValid = true;
        }
        public Appointment Appointment { get; private set; }
        public Event Event { get; private set; }
        public ConflictOperationType ConflictOperationType { get; private set; }
        public bool GoogleEventIsValid { get; set; }
    }
    public class ObjectValuesRequestedEventArgs : EventArgs {
        internal ObjectValuesRequestedEventArgs(Appointment apt, Event ev) {
            Appointment = apt;
            Event = ev;
        }
        public Appointment Appointment { get; private set; }
        public Event Event { get; private set; }
    }
    public class SynchronizationExceptionEventArgs : EventArgs {
        public SynchronizationExceptionEventArgs(Exception originalException) {
            Exception = originalException;
        }
        public Exception Exception { get; }
        /// <summary>
        /// Defaults to false until a handler sets it.
        /// </summary>
        public bool Handled { get; set; }
    }
    public class CompareEventAndAppointmentEventArgs : ObjectValuesRequestedEventArgs {
        internal CompareEventAndAppointmentEventArgs(Appointment apt, Event ev) : base(apt, ev) { }
        /// <summary>
        /// Starts as false, so the pair counts as unequal unless a handler sets it to true.
        /// </summary>
        public bool IsEqual { get; set; }
    }
    public class FilterAppointmentsEventArgs : AppointmentCancelEventArgs {
        public FilterAppointmentsEventArgs(XtraScheduler.Appointment apt, Event ev) : base(apt) { Event = ev; }
        public Event Event { get; private set; }
        /// <summary>
        /// Overridden with an empty body and no base call, so the base class's check on the
        /// appointment is not run for these arguments.
        /// </summary>
        protected override void EnsureAppointment(XtraScheduler.Appointment apt) { }
    }
}
