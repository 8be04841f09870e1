/*
 * Builds a scheduler storage with a "Room" custom field and an in-memory calendar holding one
 * event, adds one local appointment, runs a synchronization between the two, then prints what each
 * side holds.
 */
using System;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.GoogleCalendar;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

// A storage whose appointments keep a "Room" custom field, and a calendar holding one event.
SchedulerStorage storage = new SchedulerStorage();
storage.Appointments.CustomFieldMappings.Add(new MappingBase("Room", typeof(string)));

CalendarService service = new CalendarService();
// Reading today once gives the event and the appointment the same base day: the event is tomorrow
// 9:00–10:00, the lunch is the day after 12:00–13:00.
DateTime today = DateTime.Today;
service.Events.Insert(new Event() {
	Summary = "Team meeting",
	Start = new EventDateTime() { DateTime = today.AddDays(1).AddHours(9) },
	End = new EventDateTime() { DateTime = today.AddDays(1).AddHours(10) }
}, "primary").Execute();

// One local appointment that has no event yet.
Appointment lunch = storage.CreateAppointment(AppointmentType.Normal);
lunch.Subject = "Lunch with a client";
lunch.Start = today.AddDays(2).AddHours(12);
lunch.End = lunch.Start.AddHours(1);
lunch.CustomFields["Room"] = "Cafe";
storage.Appointments.Add(lunch);

DXGoogleCalendarSync sync = new DXGoogleCalendarSync() {
	StateTrackingMode = StateTrackingMode.Manual,
	Storage = storage,
	CalendarService = service,
	CalendarId = "primary"
};
sync.Synchronize();

Console.WriteLine("Appointments:");
// An appointment without the id field prints an empty id, because an unset custom field reads
// null.
foreach(Appointment apt in storage.Appointments.Items)
	Console.WriteLine($"  {apt.Start:g}  {apt.Subject}  (event id {apt.CustomFields[sync.CustomFieldIdPropertyName]})");
Console.WriteLine("Events:");
// Only the first page of at most 250 events is read, and cancelled non-instance events are left
// out; "-" stands for a missing "dxx_Room" property.
foreach(Event ev in service.Events.List("primary").Execute().Items)
	Console.WriteLine($"  {ev.Start.DateTime:g}  {ev.Summary}  (id {ev.Id}, room {ev.ExtendedProperties?.Private__?["dxx_Room"] ?? "-"})");
