// Stand-in for the scheduler core's appointment storages (the library is not served here): the two
// storages, their appointment lists and custom field mappings, and the events they raise.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.XtraScheduler.Internal;
using DevExpress.XtraScheduler.Native;

namespace DevExpress.XtraScheduler {
	public interface ISchedulerStorageBase {
		AppointmentStorage Appointments { get; }
		Appointment CreateAppointment(AppointmentType type);
		/// <summary>Raised by Add before the appointment joins Items; Cancel keeps it out.</summary>
		event EventHandler<PersistentObjectCancelEventArgs> AppointmentInserting;
		/// <summary>Raised after a property of a stored appointment or of a pattern's exception changes.</summary>
		event EventHandler<PersistentObjectsEventArgs> AppointmentsChanged;
		/// <summary>Raised after Delete.</summary>
		event EventHandler<PersistentObjectsEventArgs> AppointmentsDeleted;
	}

	public class AppointmentStorage {
		readonly SchedulerStorageCore storage;

		internal AppointmentStorage(SchedulerStorageCore storage) {
			this.storage = storage;
		}

		public AppointmentCollection Items { get; } = new AppointmentCollection();
		public AppointmentCustomFieldMappingCollection CustomFieldMappings { get; } = new AppointmentCustomFieldMappingCollection();

		public void Add(Appointment apt) {
			storage.Insert(apt);
		}
	}
	public class AppointmentCollection : List<Appointment> {
	}

	/// <summary>
	/// Names a custom field that the storage keeps, with the type of its values.
	/// </summary>
	public class MappingBase {
		public MappingBase(string name, Type type) {
			Name = name;
			Type = type;
		}

		public string Name { get; }
		public Type Type { get; }
	}
	public class AppointmentCustomFieldMappingCollection : List<MappingBase> {
	}

	/// <summary>
	/// What both storages share.
	/// </summary>
	public abstract class SchedulerStorageCore : ISchedulerStorageBase, IInternalSchedulerStorageBase {
		protected SchedulerStorageCore() {
			Appointments = new AppointmentStorage(this);
		}

		public AppointmentStorage Appointments { get; }
		public TimeZoneEngine TimeZoneEngine { get; } = new TimeZoneEngine();

		public event EventHandler<PersistentObjectCancelEventArgs> AppointmentInserting;
		public event EventHandler<PersistentObjectsEventArgs> AppointmentsChanged;
		public event EventHandler<PersistentObjectsEventArgs> AppointmentsDeleted;
		/// <summary>Raised before a stored appointment's Type changes.</summary>
		public event PropertyChangingEventHandler AppointmentPropertyChanging;

		/// <summary>
		/// A new appointment, not yet stored.
		/// </summary>
		public Appointment CreateAppointment(AppointmentType type) {
			return new Appointment(type);
		}

		internal void Insert(Appointment apt) {
			PersistentObjectCancelEventArgs args = new PersistentObjectCancelEventArgs(apt);
			AppointmentInserting?.Invoke(this, args);
			if(args.Cancel)
				return;
			Appointments.Items.Add(apt);
			apt.Storage = this;
			foreach(Appointment exception in apt.GetExceptions())
				OnExceptionAdded(exception);
		}
		internal void RaiseChanged(Appointment apt) {
			AppointmentsChanged?.Invoke(this, new PersistentObjectsEventArgs(new[] { apt }));
		}
		internal void RaiseDeleted(Appointment apt) {
			AppointmentsDeleted?.Invoke(this, new PersistentObjectsEventArgs(new[] { apt }));
		}
		internal void RaisePropertyChanging(Appointment apt, string propertyName, object oldValue, object newValue) {
			AppointmentPropertyChanging?.Invoke(apt, new AdvPropertyChangingEventArgs(propertyName, oldValue, newValue));
		}
		internal virtual void OnExceptionAdded(Appointment exception) {
		}
		internal virtual void OnExceptionRemoved(Appointment exception) {
		}
	}

	public abstract class SchedulerStorageBase : SchedulerStorageCore {
	}

	/// <summary>
	/// Its Items hold normal appointments and patterns; a pattern keeps its own exceptions.
	/// </summary>
	public class SchedulerStorage : SchedulerStorageBase {
	}

	/// <summary>
	/// Not a SchedulerStorageBase: its Items hold the exceptions of its patterns too.
	/// </summary>
	public class SchedulerDataStorage : SchedulerStorageCore {
		internal override void OnExceptionAdded(Appointment exception) {
			Appointments.Items.Add(exception);
		}
		internal override void OnExceptionRemoved(Appointment exception) {
			Appointments.Items.Remove(exception);
		}
	}

	public class PersistentObjectCancelEventArgs : CancelEventArgs {
		public PersistentObjectCancelEventArgs(object obj) {
			Object = obj;
		}

		public object Object { get; }
	}
	public class PersistentObjectsEventArgs : EventArgs {
		public PersistentObjectsEventArgs(IList objects) {
			Objects = objects;
		}

		public IList Objects { get; }
	}

	public class AppointmentCancelEventArgs : CancelEventArgs {
		public AppointmentCancelEventArgs(Appointment apt) {
			EnsureAppointment(apt);
			Appointment = apt;
		}

		public Appointment Appointment { get; }

		protected virtual void EnsureAppointment(Appointment apt) {
			if(apt == null)
				throw new ArgumentNullException(nameof(apt));
		}
	}
}

namespace DevExpress.XtraScheduler.Internal {
	public interface IInternalSchedulerStorageBase {
		TimeZoneEngine TimeZoneEngine { get; }
		event PropertyChangingEventHandler AppointmentPropertyChanging;
	}

	public class AdvPropertyChangingEventArgs : PropertyChangingEventArgs {
		public AdvPropertyChangingEventArgs(string propertyName, object oldValue, object newValue) : base(propertyName) {
			OldValue = oldValue;
			NewValue = newValue;
		}

		public object OldValue { get; }
		public object NewValue { get; }
	}
}
