// Stand-in for the scheduler core's appointments (the library is not served here): appointments,
// reminders, custom fields, resource ids and the occurrences and exceptions of a pattern.
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.XtraScheduler.Native;

namespace DevExpress.XtraScheduler {
	/// <summary>
	/// Exception is the stored form of a deleted occurrence and OccurrenceInfo that of a changed
	/// one, so each is the same value as its twin.
	/// </summary>
	public enum AppointmentType {
		Normal, Pattern, Occurrence, ChangedOccurrence, DeletedOccurrence,
		Exception = DeletedOccurrence, OccurrenceInfo = ChangedOccurrence
	}

	public class Appointment : IInternalAppointment {
		AppointmentType type;
		DateTime start, end;
		bool allDay;
		string timeZoneId, subject, description, location;
		object statusKey, labelKey;
		readonly RecurrenceInfo recurrenceInfo = new RecurrenceInfo();
		readonly List<Appointment> exceptions = new List<Appointment>();
		Appointment pattern;

		internal Appointment(AppointmentType type) {
			this.type = type;
			CustomFields = new CustomFieldCollection(this);
			RecurrenceIndex = -1;
		}

		/// <summary>
		/// The storage whose Items hold this appointment; null while it is not stored.
		/// </summary>
		internal SchedulerStorageCore Storage { get; set; }

		public AppointmentType Type { get { return type; } }
		public DateTime Start { get { return start; } set { Set(ref start, value); } }
		public DateTime End { get { return end; } set { Set(ref end, value); } }
		public bool AllDay { get { return allDay; } set { Set(ref allDay, value); } }
		public string TimeZoneId { get { return timeZoneId; } set { Set(ref timeZoneId, value); } }
		public string Subject { get { return subject; } set { Set(ref subject, value); } }
		public string Description { get { return description; } set { Set(ref description, value); } }
		public string Location { get { return location; } set { Set(ref location, value); } }
		public object StatusKey { get { return statusKey; } set { Set(ref statusKey, value); } }
		public object LabelKey { get { return labelKey; } set { Set(ref labelKey, value); } }
		public AppointmentResourceIdCollection ResourceIds { get; } = new AppointmentResourceIdCollection();
		/// <summary>
		/// The first resource id, or ResourceEmpty.Id when there is none.
		/// </summary>
		public object ResourceId { get { return ResourceIds.Count > 0 ? ResourceIds[0] : ResourceEmpty.Id; } }
		public List<Reminder> Reminders { get; } = new List<Reminder>();
		public bool HasReminder { get { return Reminders.Count > 0; } }
		public CustomFieldCollection CustomFields { get; }
		public bool IsDisposed { get; private set; }

		public RecurrenceInfo RecurrenceInfo { get { return pattern != null ? pattern.RecurrenceInfo : recurrenceInfo; } }
		public Appointment RecurrencePattern { get { return pattern; } }
		public int RecurrenceIndex { get; private set; }
		public bool IsOccurrence { get { return type == AppointmentType.Occurrence; } }

		public Reminder CreateNewReminder() {
			return new Reminder(this);
		}

		/// <summary>
		/// An unattached copy with the same values.
		/// </summary>
		public Appointment Copy() {
			Appointment copy = new Appointment(type) {
				start = start, end = end, allDay = allDay, timeZoneId = timeZoneId, subject = subject, description = description,
				location = location, statusKey = statusKey, labelKey = labelKey, pattern = pattern, RecurrenceIndex = RecurrenceIndex
			};
			copy.recurrenceInfo.Start = recurrenceInfo.Start;
			copy.recurrenceInfo.Rule = recurrenceInfo.Rule;
			copy.ResourceIds.AddRange(ResourceIds);
			copy.Reminders.AddRange(Reminders.Select(x => new Reminder(copy) { TimeBeforeStart = x.TimeBeforeStart }));
			copy.CustomFields.Assign(CustomFields);
			return copy;
		}

		/// <summary>
		/// A stored appointment leaves its storage. A plain occurrence becomes a deleted one; a
		/// changed occurrence turns its Type into DeletedOccurrence.
		/// </summary>
		public void Delete() {
			if(type == AppointmentType.Occurrence) {
				Appointment deleted = pattern.CreateException(AppointmentType.DeletedOccurrence, RecurrenceIndex);
				pattern.Storage?.RaiseDeleted(deleted);
			} else if(type == AppointmentType.ChangedOccurrence) {
				SchedulerStorageCore storage = Owner;
				storage?.RaisePropertyChanging(this, nameof(Type), type, AppointmentType.DeletedOccurrence);
				type = AppointmentType.DeletedOccurrence;
				storage?.RaiseDeleted(this);
			} else if(Storage != null && type != AppointmentType.DeletedOccurrence) {
				SchedulerStorageCore storage = Storage;
				DeleteExceptions();
				storage.Appointments.Items.Remove(this);
				Storage = null;
				IsDisposed = true;
				storage.RaiseDeleted(this);
			}
		}

		#region Recurrence
		/// <summary>
		/// The exception at index, else a plain occurrence; null past the rule's end.
		/// </summary>
		public Appointment GetOccurrence(int index) {
			return FindException(index) ?? CreateOccurrence(AppointmentType.Occurrence, index);
		}
		public Appointment FindException(int index) {
			return exceptions.Find(x => x.RecurrenceIndex == index);
		}
		/// <summary>
		/// A changed or deleted occurrence at index, with the occurrence's times and the pattern's
		/// values. It replaces any exception already there.
		/// </summary>
		public Appointment CreateException(AppointmentType type, int index) {
			Appointment exception = CreateOccurrence(type, index);
			if(exception == null)
				return null;
			RemoveException(FindException(index));
			exceptions.Add(exception);
			Storage?.OnExceptionAdded(exception);
			return exception;
		}
		public List<Appointment> GetExceptions() {
			return exceptions.ToList();
		}
		public void DeleteExceptions() {
			foreach(Appointment exception in exceptions.ToList())
				RemoveException(exception);
		}

		Appointment CreateOccurrence(AppointmentType type, int index) {
			DateTime? occurrenceStart = index < 0 ? null : OccurrenceCalculator.CreateInstance(RecurrenceInfo, null).FindStart(index);
			if(occurrenceStart == null)
				return null;
			Appointment occurrence = Copy();
			occurrence.type = type;
			occurrence.pattern = this;
			occurrence.RecurrenceIndex = index;
			occurrence.start = occurrenceStart.Value;
			occurrence.end = occurrenceStart.Value + (end - start);
			return occurrence;
		}
		void RemoveException(Appointment exception) {
			if(exception == null)
				return;
			exceptions.Remove(exception);
			Storage?.OnExceptionRemoved(exception);
		}
		#endregion

		void IInternalAppointment.SetTypeCore(AppointmentType type) {
			this.type = type;
		}

		/// <summary>
		/// The storage told of this appointment's changes: its own, or its pattern's for an
		/// exception of a stored pattern.
		/// </summary>
		SchedulerStorageCore Owner {
			get { return pattern == null ? Storage : (pattern.exceptions.Contains(this) ? pattern.Storage : null); }
		}
		internal void RaiseChanged() {
			Owner?.RaiseChanged(this);
		}
		void Set<T>(ref T field, T value) {
			if(EqualityComparer<T>.Default.Equals(field, value))
				return;
			field = value;
			RaiseChanged();
		}
	}

	public class Reminder {
		readonly Appointment appointment;

		internal Reminder(Appointment appointment) {
			this.appointment = appointment;
		}

		public TimeSpan TimeBeforeStart { get; set; }
		public DateTime AlertTime { get { return appointment.Start - TimeBeforeStart; } }
	}

	public class CustomField {
		public CustomField(string name, object value) {
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public object Value { get; internal set; }
	}

	/// <summary>
	/// Values by name, in the order they were first set; an unset name reads null.
	/// </summary>
	public class CustomFieldCollection {
		readonly Appointment owner;
		readonly List<CustomField> fields = new List<CustomField>();

		internal CustomFieldCollection(Appointment owner) {
			this.owner = owner;
		}
		internal void Assign(CustomFieldCollection source) {
			fields.AddRange(source.fields.Select(x => new CustomField(x.Name, x.Value)));
		}

		public int Count { get { return fields.Count; } }
		public object this[string name] {
			get { return fields.Find(x => x.Name == name)?.Value; }
			set {
				CustomField field = fields.Find(x => x.Name == name);
				if(field == null)
					fields.Add(new CustomField(name, value));
				else if(Equals(field.Value, value))
					return;
				else
					field.Value = value;
				owner.RaiseChanged();
			}
		}
		public CustomField GetFieldByIndex(int index) {
			return fields[index];
		}
	}

	public static class ResourceEmpty {
		public static readonly object Id = new object();
	}
	public class ResourceIdCollection : List<object> {
	}
	public class AppointmentResourceIdCollection : ResourceIdCollection {
	}
}
