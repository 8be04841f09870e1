/*
 * Copies data both ways between scheduler appointments and Google Calendar events. Incoming events
 * set times, text, reminders, status and label keys, resource ids and mapped custom fields. They
 * also move the appointment between normal, pattern, occurrence and exception types to match the
 * event's recurrence and status, and then store the event's id and tag on the appointment.
 * Outgoing appointments fill the event's dates, recurrence rule or original start, text and
 * reminder overrides. Values with no event field of their own travel in the event's private
 * extended properties under prefixed names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Calendar.v3.Data;
using iCS = DevExpress.XtraScheduler.iCalendar;
using DevExpress.XtraScheduler.Native;
using DevExpress.Utils.Serializing.Helpers;
using DevExpress.XtraScheduler.Xml;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	static class AppointmentEventMapper {
		#region extended properties constants
		/// <summary>
		/// Names are built as prefix, underscore, name: StatusKey is stored as dx_StatusKey, and a
		/// custom field Price as dxx_Price.
		/// </summary>
		const string CP_StatusKey = "StatusKey";
		const string CP_LabelKey = "LabelKey";
		const string CP_ResourceIds = "ResourceIds";
		const string CP_AppointmentPropertyPrefix = "dx";
		const string CP_CustomPropertyPrefix = "dxx";
		#endregion

		#region Event -> Appointment
		public static void AssignEventToAppointment(IStorageOptions optionsContext, Appointment apt, Event ev) {
			// A cancelled event leaves the appointment's fields as they are; only its type and its
			// sync id and tag are updated below.
			if (ev.Status != "cancelled") {
				apt.AllDay = EventHelper.IsAllDay(ev.Start);
				apt.Start = EventHelper.GetDateTime(ev.Start, optionsContext.TimeZoneEngine);

				// The IANA zone name of the start is converted to the scheduler's zone id; the
				// end's zone is not read.
				if (ev.Start != null && !String.IsNullOrEmpty(ev.Start.TimeZone))
					apt.TimeZoneId = IANAToTimeZoneIdConverter.GetTimeZone(ev.Start.TimeZone);

				apt.End = EventHelper.GetDateTime(ev.End, optionsContext.TimeZoneEngine);
				apt.Subject = ev.Summary;
				apt.Description = ev.Description;
				apt.Location = ev.Location;
				int? statusKey = GetExtendedField(ev, GetAppointmentSpecificPropertyName(AppointmentEventMapper.CP_StatusKey));
				// A missing or non-numeric property leaves the current key in place.
				if (statusKey != null) apt.StatusKey = statusKey;
				int? labelKey = GetExtendedField(ev, GetAppointmentSpecificPropertyName(AppointmentEventMapper.CP_LabelKey));
				if (labelKey != null) apt.LabelKey = labelKey;
				string resources = GetExtendedFieldStringValue(ev, GetAppointmentSpecificPropertyName(AppointmentEventMapper.CP_ResourceIds));
				if (!string.IsNullOrEmpty(resources)) {
					AppointmentResourceIdCollectionXmlPersistenceHelper helper = new AppointmentResourceIdCollectionXmlPersistenceHelper((ResourceIdCollection)apt.ResourceIds);
					helper.FromXml(resources);
				}
				AssignReminders(apt, ev, optionsContext);
				AssignCustomFields(apt.CustomFields, ev, optionsContext);
			}

			// A normal appointment whose event has recurrence becomes a pattern, gets its rule
			// reapplied from its start and loses existing exceptions. A pattern whose event has no
			// recurrence drops its exceptions and becomes normal. An exception or occurrence
			// follows the event's confirmed or cancelled status.
			if ((apt.Type == AppointmentType.Pattern || apt.Type == AppointmentType.Normal) && ev.Recurrence != null) {
				if (apt.Type == AppointmentType.Normal)
					((IInternalAppointment)apt).SetTypeCore(AppointmentType.Pattern);
				apt.RecurrenceInfo.Start = apt.Start;
				EventHelper.EventRecurrenceInfo evRecurrenceInfo = EventHelper.GetEventRecurrenceInfo(ev);
				iCS.iCalendarHelper.ApplyRecurrenceRule(evRecurrenceInfo.RecurrenceRule, apt.TimeZoneId, apt.RecurrenceInfo);
				apt.DeleteExceptions();
			}
			else if (apt.Type == AppointmentType.Pattern && ev.Recurrence == null) {
				apt.DeleteExceptions();
				((IInternalAppointment)apt).SetTypeCore(AppointmentType.Normal);
			}
			else if (apt.Type == AppointmentType.Exception && ev.Status == "confirmed") {
				((IInternalAppointment)apt).SetTypeCore(AppointmentType.OccurrenceInfo);
			}
			else if (apt.Type == AppointmentType.OccurrenceInfo && ev.Status == "cancelled") {
				((IInternalAppointment)apt).SetTypeCore(AppointmentType.Exception);
			}

			// This is written on every path, cancelled events included, so the appointment always
			// holds the event's id and latest tag.
			AppointmentHelper.SetSyncId(apt, optionsContext, ev.Id);
			AppointmentHelper.SetSyncTag(apt, optionsContext, ev.ETag);
		}

		/// <summary>
		/// While overdue reminders are skipped, a non-pattern appointment leaves out the offsets
		/// whose alert is already past, as the comparer does, and takes the rest.
		/// </summary>
		static void AssignReminders(Appointment apt, Event ev, IStorageOptions optionsContext) {
			bool skipOverdue = (apt.Type != AppointmentType.Pattern) && optionsContext.SkipOverdueReminders;
			DateTime nowTime = optionsContext.TimeZoneEngine.ToOperationTimeFromUtc(DateTime.UtcNow);

			// Reminders are cleared first, so an event without reminder data leaves the
			// appointment with none.
			apt.Reminders.Clear();
			Event.RemindersData evReminders = ev?.Reminders;
			if (evReminders == null)
				return;

			IList<TimeSpan> timeSpans = null;
			// UseDefault takes the storage's default offsets; otherwise each override that has
			// minutes is used.
			if (evReminders.UseDefault.HasValue && evReminders.UseDefault.Value)
				timeSpans = optionsContext.DefaultTimeBeforeStart;
			else
				timeSpans = ev?.Reminders?.Overrides?.Where(x => x.Minutes != null)?.Select(x => TimeSpan.FromMinutes(x.Minutes.Value))?.ToList();
			if (timeSpans?.Count > 0) {
				foreach (TimeSpan span in timeSpans) {
					// For example, with start 10:00 and now 9:30, a 45-minute offset alerts at
					// 9:15 and is skipped, while a 15-minute one is kept.
					if (skipOverdue && apt.Start - span < nowTime)
						continue;
					Reminder reminder = apt.CreateNewReminder();
					reminder.TimeBeforeStart = span;
					apt.Reminders.Add(reminder);
				}
			}
		}
		#endregion

		#region Appointment -> Event
		public static void AssignAppointmentToEvent(IStorageOptions optionsContext, Event ev, Appointment apt) {
			// Non-normal appointments fall back to the operation time zone id when they have none.
			// Normal appointments pass their own id, even if it is empty.
			TimeZoneInfo tz = optionsContext.TimeZoneEngine.OperationTimeZone;

			string timeZoneId = apt.TimeZoneId;
			if (apt.Type != AppointmentType.Normal) {
				timeZoneId = string.IsNullOrEmpty(apt.TimeZoneId) ? tz.Id : apt.TimeZoneId;
			}
			ev.Start = EventHelper.GetEventDate(apt.AllDay, apt.Start, optionsContext.TimeZoneEngine, timeZoneId);
			ev.End = EventHelper.GetEventDate(apt.AllDay, apt.End, optionsContext.TimeZoneEngine, timeZoneId);

			if (apt.Type != AppointmentType.Exception) {
				// Resource ids are written as XML only when the appointment has a resource;
				// exceptions never write them.
				if (apt.ResourceId != ResourceEmpty.Id) {
					AppointmentResourceIdCollectionXmlPersistenceHelper helper = new AppointmentResourceIdCollectionXmlPersistenceHelper((ResourceIdCollection)apt.ResourceIds);
					SetExtendedField(ev, GetAppointmentSpecificPropertyName(AppointmentEventMapper.CP_ResourceIds), helper.ToXml());
				}
			}

			if (apt.Type == AppointmentType.Pattern) {
				// Any earlier recurrence list is replaced by the single rule built from the
				// pattern.
				ev.Recurrence = new List<string>();
				ev.Recurrence.Add(EventHelper.CalcRRule(apt, false));
			}
			else if (apt.Type == AppointmentType.OccurrenceInfo || apt.Type == AppointmentType.Exception) {
				// The original start is recomputed from the recurrence index in the operation time
				// zone, and the parent is linked by the pattern's sync id. The status marks an
				// exception as cancelled and an occurrence as confirmed.
				OccurrenceCalculator calc = OccurrenceCalculator.CreateInstance(apt.RecurrenceInfo, tz);
				DateTime evDate = calc.CalcOccurrenceStartTime(apt.RecurrenceIndex);
				ev.OriginalStartTime = EventHelper.GetEventDate(apt.AllDay, evDate, optionsContext.TimeZoneEngine, timeZoneId);
				ev.RecurringEventId = AppointmentHelper.GetSyncId(apt.RecurrencePattern, optionsContext);
				ev.Status = apt.Type == AppointmentType.Exception ? "cancelled" : "confirmed";
			}

			// An exception sends no summary, text, keys, custom fields or reminders, only its
			// dates, original start, parent link and status.
			if (apt.Type != AppointmentType.Exception) {
				ev.Summary = apt.Subject;
				ev.Description = apt.Description;
				ev.Location = apt.Location;

				SetExtendedField(ev, GetAppointmentSpecificPropertyName(AppointmentEventMapper.CP_LabelKey), apt.LabelKey as int?);
				SetExtendedField(ev, GetAppointmentSpecificPropertyName(AppointmentEventMapper.CP_StatusKey), apt.StatusKey as int?);
				AssignCustomFields(ev, apt.CustomFields, optionsContext);

				// Overrides are rebuilt as popup reminders in whole minutes, with UseDefault
				// turned off; a 90-second reminder goes out as 1 minute.
				if (apt.HasReminder) {
					if (ev.Reminders == null) {
						ev.Reminders = new Event.RemindersData();
						ev.Reminders.UseDefault = false;
					}
					if (ev.Reminders.Overrides == null)
						ev.Reminders.Overrides = new List<EventReminder>();
					else
						ev.Reminders.Overrides.Clear();
					ev.Reminders.UseDefault = false;
					foreach (Reminder reminder in apt.Reminders) {
						EventReminder evReminder = new EventReminder() { Minutes = ((int)reminder.TimeBeforeStart.TotalMinutes), Method = "popup" };
						ev.Reminders.Overrides.Add(evReminder);
					}
				}
				else {
					// Without reminders, the overrides are emptied, but UseDefault keeps whatever
					// value the event had.
					ev.Reminders?.Overrides?.Clear();
				}
			}
		}
		/// <summary>
		/// A null key adds nothing, which leaves any older value under that name on the event.
		/// </summary>
		static void SetExtendedField(Event ev, string name, int? value) {
			if (value == null) return;
			SetExtendedField(ev, name, value.Value.ToString());
		}
		/// <summary>
		/// Empty text is skipped the same way. The private dictionary is created on demand, and an
		/// existing entry is overwritten.
		/// </summary>
		static void SetExtendedField(Event ev, string name, string value) {
			if (string.IsNullOrEmpty(value)) return;
			if (ev.ExtendedProperties == null)
				ev.ExtendedProperties = new Event.ExtendedPropertiesData() { Private__ = new Dictionary<string, string>() };
			if (ev.ExtendedProperties.Private__ == null)
				ev.ExtendedProperties.Private__ = new Dictionary<string, string>();
			ev.ExtendedProperties.Private__[name] = value;
		}
		#endregion

		#region Extended property name functions
		/// <summary>
		/// Returns null for a missing entry or for text that does not parse as an int.
		/// </summary>
		static int ? GetExtendedField(Event ev, string name) {
			string value = GetExtendedFieldStringValue(ev, name);
			if (string.IsNullOrEmpty(value)) return null;
			int result;
			if (!int.TryParse(value, out result))
				return null;
			return result;
		}
		static string GetExtendedFieldStringValue(Event ev, string name) {
			if (ev.ExtendedProperties == null || ev.ExtendedProperties.Private__ == null)
				return null;
			string result = string.Empty;
			if (!ev.ExtendedProperties.Private__.TryGetValue(name, out result))
				return null;
			return result;
		}
		static string GetAppointmentSpecificPropertyName(string name) {
			return AppointmentEventMapper.CP_AppointmentPropertyPrefix + '_' + name;
		}
		static string GetCustomPropertyName(string name) {
			return AppointmentEventMapper.CP_CustomPropertyPrefix + '_' + name;
		}
		#endregion

		#region CustomFields <=> ExtendedProperties
		/// <summary>
		/// Fields named as the configured sync id or tag field are skipped, so those values are not
		/// copied into the event. Every other value is stored as text under its dxx_ name.
		/// </summary>
		static void AssignCustomFields(Event ev, CustomFieldCollection fields, IStorageOptions optionsContext) {
			int count = fields.Count;
			for (int index = 0; index < count; index++) {
				CustomField fld = fields.GetFieldByIndex(index);
				if (optionsContext.CustomFieldIdPropertyName == fld.Name || optionsContext.CustomFieldETagPropertyName == fld.Name)
					continue;
				string customPropertyName = GetCustomPropertyName(fld.Name);
				string value = ObjectConverter.ObjectToString(fld.Value);
				SetExtendedField(ev, customPropertyName, value);
			}
		}
		/// <summary>
		/// Reads back only the names listed in the custom field mappings and converts each text to
		/// its mapping's type. A missing or empty value leaves the field unchanged.
		/// </summary>
		static void AssignCustomFields(CustomFieldCollection fields, Event ev, IStorageOptions optionsContext) {
			AppointmentCustomFieldMappingCollection mappings = optionsContext.CustomFieldMapping;
			for (int index = 0; index < mappings.Count; index++) {
				MappingBase map = mappings[index];
				string name = map.Name;
				if (optionsContext.CustomFieldIdPropertyName == name || optionsContext.CustomFieldETagPropertyName == name)
					continue;
				string value = GetExtendedFieldStringValue(ev, GetCustomPropertyName(name));
				if (!string.IsNullOrEmpty(value))
					fields[name] = ObjectConverter.StringToObject(value, map.Type);
			}
		}
		#endregion
	}
}
