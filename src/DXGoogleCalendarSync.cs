/*
 * Synchronizes the appointments of a scheduler storage with one Google Calendar in both
 * directions. Synchronize and SynchronizeAsync first check that a Google service, a storage and a
 * calendar id are set, then load every event and hand them to SyncStorageCore. SyncStorageCore
 * sorts events against locally deleted ids and pairs them with appointments through a sync id kept
 * on each appointment. It then runs five passes in order: update pairs, create appointments,
 * delete appointments, create events, delete events. The AppointmentChangeTracker holds the state
 * shared between runs, including ids of locally changed and deleted events, with the etag each
 * deleted one had; it is written to and read from XML by Save and Load, automatically when
 * StateTrackingMode is Auto. Recurring series are collected in a patternCache keyed by the master
 * event id so that exceptions can find their pattern, and most failures go through OnException and
 * are rethrown unless a handler marks them handled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using DevExpress.XtraScheduler.GoogleCalendar.Internal;
using DevExpress.XtraScheduler.GoogleCalendar.ToolboxIcons;

namespace DevExpress.XtraScheduler.GoogleCalendar {
	/// <summary>
	/// A component that owns one change tracker per storage and implements IStorageOptions, so
	/// mapping and comparison helpers that receive this instance can read its time zone engine,
	/// custom field mappings and the calendar's default reminder offsets.
	/// </summary>
	[DXToolboxItem(false)]
	[Designer("DevExpress.XtraScheduler.Design.DXGoogleCalendarSyncDesigner," + AssemblyInfo.SRAssemblySchedulerDesign)]
	[ToolboxBitmap(typeof(ToolboxIconsRootNS), DevExpress.Utils.ControlConstants.BitmapPath + "DXGoogleCalendarSync")]
	public class DXGoogleCalendarSync : Component, Internal.IStorageOptions {
		#region Constants

		/// <summary>
		/// The DefaultValue attributes below name these values so the designer leaves unchanged
		/// names out of generated code.
		/// </summary>
		internal const string DefaultSyncIdPropertyName = "gId";

		/// <summary>
		/// Default name for the custom field that holds the stored etag; GetSyncTag values are
		/// compared with a Google event's ETag to detect changes made on Google since the last
		/// sync.
		/// </summary>
		internal const string DefaultSyncTagPropertyName = "etag";

		#endregion
		#region Fields

		/// <summary>
		/// Assigned only through the Storage setter, which also rebuilds the change tracker around
		/// it.
		/// </summary>
		ISchedulerStorageBase storage;
		#endregion

		#region Properties

		[DefaultValue(DefaultSyncIdPropertyName)]
		public string CustomFieldIdPropertyName { get; set; } = DefaultSyncIdPropertyName;
		[DefaultValue(DefaultSyncTagPropertyName)]
		public string CustomFieldETagPropertyName { get; set; } = DefaultSyncTagPropertyName;
		[DefaultValue(true)]
		public bool SkipOverdueReminders { get; set; } = true;

		/// <summary>
		/// The tracker is created here with a null storage so AppointmentChangeTracker is never
		/// null; Synchronize and Load dereference it without a null check.
		/// </summary>
		public DXGoogleCalendarSync() {
			AppointmentChangeTracker = AppointmentChangeTrackerBase.Create(null, this);
		}

		/// <summary>
		/// Registering with the container lets a designer-hosted form dispose this component, and
		/// so its tracker, together with the form.
		/// </summary>
		public DXGoogleCalendarSync(IContainer components) : this() {
			if(components != null) {
				components.Add(this);
			}
		}
		public ISchedulerStorageBase Storage {
			get { return storage; }
			// Order matters here: the old tracker is unhooked and disposed, a new one is built for
			// the new storage, saved state is loaded (Auto mode only), and only then is
			// StateChanged subscribed. Any StateChanged raised while the loaded state is assigned
			// therefore does not trigger a save back to the file.
			set {
				// Assigning the same storage again is a no-op, so it neither reloads state nor
				// replaces the tracker.
				if(storage != value) {
					UnsubscribeAppointmentChangeTrackerEvents(AppointmentChangeTracker);
					if(AppointmentChangeTracker != null) AppointmentChangeTracker.Dispose();
					storage = value;
					AppointmentChangeTracker = AppointmentChangeTrackerBase.Create(storage, this);
					LoadStateIfNeeded();
					SubscribeAppointmentChangeTrackerEvents(AppointmentChangeTracker);
				}
			}
		}
		/// <summary>
		/// Typed as object, but only a Google CalendarService instance is usable; any other value
		/// makes CalendarServiceInternal null, so CanSync fails and Synchronize returns without
		/// doing anything.
		/// </summary>
		public object CalendarService { get; set; }

		Google.Apis.Calendar.v3.CalendarService CalendarServiceInternal { get { return CalendarService as Google.Apis.Calendar.v3.CalendarService; } }

		public string CalendarId { get; set; }
		internal AppointmentChangeTrackerBase AppointmentChangeTracker
		{ get; set; }
		internal DebugHelper DebugHelper { get; set; }

		/// <summary>
		/// Null when there is no storage or the storage does not implement the internal interface;
		/// this null value is passed on to every AppointmentEventSyncItem and EventHelper call.
		/// </summary>
		Native.TimeZoneEngine TimeZoneEngine {
			get {
				DevExpress.XtraScheduler.Internal.IInternalSchedulerStorageBase internalStorage = Storage as DevExpress.XtraScheduler.Internal.IInternalSchedulerStorageBase;
				return internalStorage == null ? null : internalStorage.TimeZoneEngine;
			}
		}

		/// <summary>
		/// Reminder offsets of the calendar's default reminders, refreshed at the start of each
		/// sync; null when the calendar entry could not be read.
		/// </summary>
		List<TimeSpan> DefaultTimeBeforeStart { get; set; }

		/// <summary>
		/// Explicit interface members expose private state to the mapping helpers without widening
		/// the public surface.
		/// </summary>
		Native.TimeZoneEngine Internal.IStorageOptions.TimeZoneEngine { get { return TimeZoneEngine; } }
		AppointmentCustomFieldMappingCollection Internal.IStorageOptions.CustomFieldMapping { get { return Storage?.Appointments?.CustomFieldMappings; } }
		List<TimeSpan> Internal.IStorageOptions.DefaultTimeBeforeStart { get { return DefaultTimeBeforeStart; } }

		/// <summary>
		/// With Auto, state is loaded when Storage is assigned and saved after each completed sync
		/// and on each tracker StateChanged, always to DXGoogleCalendarSync.xml, a relative path
		/// resolved against the current directory.
		/// </summary>
		[DefaultValue(StateTrackingMode.Auto)]
		public StateTrackingMode StateTrackingMode { get; set; }
		static string DefaultSyncStateFileName { get; } = "DXGoogleCalendarSync.xml";

		#endregion

		#region Events

		/// <summary>
		/// Handlers live in the Component.Events list keyed by these static objects, so an instance
		/// with no subscribers stores no per-event delegates.
		/// </summary>
		static readonly object onConflictDetected = new object();
		public event ConflictDetectedEventHandler ConflictDetected {
			add { Events.AddHandler(onConflictDetected, value); }
			remove { Events.RemoveHandler(onConflictDetected, value); }
		}

		static readonly object onEventValuesRequested = new object();
		public event EventValueRequestedEventHandler EventValuesRequested {
			add { Events.AddHandler(onEventValuesRequested, value); }
			remove { Events.RemoveHandler(onEventValuesRequested, value); }
		}

		static readonly object onAppointmentValuesRequested = new object();
		public event AppointmentValuesRequestedEventHandler AppointmentValuesRequested {
			add { Events.AddHandler(onAppointmentValuesRequested, value); }
			remove { Events.RemoveHandler(onAppointmentValuesRequested, value); }
		}

		static readonly object onCompareEventAndAppointment = new object();
		public event CompareEventAndAppointmentEventHandler CompareEventAndAppointment {
			add { Events.AddHandler(onCompareEventAndAppointment, value); }
			remove { Events.RemoveHandler(onCompareEventAndAppointment, value); }
		}

		static readonly object onException = new object();
		public event OnExceptionEventHandler OnException {
			add { Events.AddHandler(onException, value); }
			remove { Events.RemoveHandler(onException, value); }
		}

		static readonly object onProgressChanged = new object();
		public event EventHandler<ProgressChangedEventArgs> ProgressChanged {
			add { Events.AddHandler(onProgressChanged, value); }
			remove { Events.RemoveHandler(onProgressChanged, value); }
		}

		#region FilterAppointments

		static readonly object onFilterAppointments = new object();
		/// <summary>Occurs before the synchronization operation. Allows you to cancel the synchronization operation for the specified scheduler storage's appointment or Google Calendar event.</summary>
		public event EventHandler<FilterAppointmentsEventArgs> FilterAppointments {
			// Raised only while creating an event for an unsynchronized appointment or an
			// appointment for an unmatched event; pairs that are already linked are never passed
			// to it.
			add { Events.AddHandler(onFilterAppointments, value); }
			remove { Events.RemoveHandler(onFilterAppointments, value); }
		}

		#endregion

		#endregion

		/// <summary>
		/// Suspend and Resume bracket the sync in try/finally, so the tracker resumes even when
		/// SyncCore throws; LastSyncDate and the automatic save happen only after a run that ends
		/// without an exception.
		/// </summary>
		public void Synchronize() {
			if(!CanSync()) return;
			AppointmentChangeTracker?.Suspend();
			try {
				SyncCore();
			} finally {
				AppointmentChangeTracker?.Resume();
			}
			AppointmentChangeTracker.LastSyncDate = Native.DateTimeHelper.Now;
			SaveStateIfNeeded();
		}

		/// <summary>
		/// Differs from Synchronize only in loading events through the async loader, which ignores
		/// DebugHelper injected events; the token passed is always None, so the cancellation checks
		/// further down never trigger from here.
		/// </summary>
		public async Task SynchronizeAsync() {
			if(!CanSync()) return;
			AppointmentChangeTracker?.Suspend();
			try {
				await SyncCore(CancellationToken.None);
			} finally {
				AppointmentChangeTracker?.Resume();
			}
			AppointmentChangeTracker.LastSyncDate = Native.DateTimeHelper.Now;
			SaveStateIfNeeded();
		}

		public void Save() {
			Save(DefaultSyncStateFileName);
		}
		/// <summary>
		/// An existing file is truncated and overwritten rather than appended to; a missing file is
		/// created.
		/// </summary>
		public void Save(string filePath) {
			FileInfo fileInfo = new FileInfo(filePath);
			using(FileStream fileStream = fileInfo.Exists ? fileInfo.Open(FileMode.Truncate, FileAccess.Write) : fileInfo.Create()) {
				Save(fileStream);
			}
		}
		/// <summary>
		/// The tracker is wrapped in a SynchronizationState, and that object's XML form is what
		/// Load reads back.
		/// </summary>
		public void Save(Stream stream) {
			SynchronizationState syncState = new SynchronizationState(AppointmentChangeTracker);
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(SynchronizationState));
			xmlSerializer.Serialize(stream, syncState);
		}

		public void Load() {
			Load(DefaultSyncStateFileName);
		}

		/// <summary>
		/// A missing file leaves the tracker's current state untouched, with no exception.
		/// </summary>
		public void Load(string filePath) {
			if(!File.Exists(filePath))
				return;

			using(FileStream fileStream = new FileInfo(filePath).OpenRead()) {
				Load(fileStream);
			}
		}
		/// <summary>
		/// DTDs are ignored and no resolver is set, so the file cannot pull in external content. On
		/// any read or parse failure OnException is raised: if it is not handled, the rethrow skips
		/// Assign and the old state remains; if it is handled, an empty SynchronizationState is
		/// assigned, which drops every recorded change and deletion.
		/// </summary>
		public void Load(Stream stream) {
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(SynchronizationState));
			SynchronizationState syncState = null;
			try {
				XmlReaderSettings readerSettings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
				using(XmlReader reader = XmlReader.Create(stream, readerSettings)) {
					syncState = xmlSerializer.Deserialize(reader) as SynchronizationState;
				}
			} catch(Exception e) {
				syncState = new SynchronizationState();
				if(!RaiseOnException(e))
					throw;
			}
			AppointmentChangeTracker.Assign(syncState);
		}
		/// <summary>
		/// Unsubscribing before disposing keeps a tracker that outlives this component from calling
		/// back into it.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing) {
				UnsubscribeAppointmentChangeTrackerEvents(AppointmentChangeTracker);
				AppointmentChangeTracker?.Dispose();
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// Uses the async loader directly; unlike LoadEvents it does not honour
		/// DebugHelper.InjectedEvents.
		/// </summary>
		internal virtual async Task<IEnumerable<Google.Apis.Calendar.v3.Data.Event>> LoadEventsAsync(ProgressTracker progressTracker, CancellationToken cancellationToken) {
			GoogleCalendarEventLoader eventLoader = new GoogleCalendarEventLoader(CalendarServiceInternal, progressTracker);
			return await eventLoader.LoadEventsAsync(CalendarId, cancellationToken);
		}

		/// <summary>
		/// When DebugHelper supplies injected events they replace the Google request entirely, and
		/// the progress tracker receives no load updates.
		/// </summary>
		internal virtual IEnumerable<Google.Apis.Calendar.v3.Data.Event> LoadEvents(ProgressTracker progressTracker, CancellationToken cancellationToken) {
			if(DebugHelper?.InjectedEvents != null) {
				return DebugHelper.InjectedEvents;
			}
			GoogleCalendarEventLoader eventLoader = new GoogleCalendarEventLoader(CalendarServiceInternal, progressTracker);
			return eventLoader.LoadEvents(CalendarId, cancellationToken);
		}
		/// <summary>
		/// Loads one event without progress reporting; passed as a delegate to ReplaceEventIds
		/// after a pattern is pushed to Google.
		/// </summary>
		protected virtual Google.Apis.Calendar.v3.Data.Event LoadEvent(string eventId) {
			GoogleCalendarEventLoader eventLoader = new GoogleCalendarEventLoader(CalendarServiceInternal, null);
			return eventLoader.LoadEvent(CalendarId, eventId);
		}
		/// <summary>
		/// Sends the whole event with Events.Update and does not set ETagAction itself, unlike
		/// DeleteEventCore.
		/// </summary>
		protected virtual Google.Apis.Calendar.v3.Data.Event UpdateEvent(Google.Apis.Calendar.v3.Data.Event gEvent) {
			return CalendarServiceInternal.Events.Update(gEvent, CalendarId, gEvent.Id).Execute();
		}
		/// <summary>
		/// Read once per sync only to obtain the calendar's default reminders.
		/// </summary>
		protected virtual Google.Apis.Calendar.v3.Data.CalendarListEntry GetCalendarListEntry() {
			return CalendarServiceInternal.CalendarList.Get(CalendarId).Execute();
		}


		/// <summary>
		/// Loads events before refreshing default reminders, whereas the async version refreshes
		/// them first; both finish the reminder refresh before SyncStorageCore maps any values.
		/// </summary>
		void SyncCore() {
			if(CalendarServiceInternal == null) {
				return;
			}

			// Progress is forwarded through RaiseProgressChanged, so ProgressChanged handlers run
			// on the thread doing the sync.
			ProgressTracker progressTracker = new ProgressTracker(RaiseProgressChanged);

			IEnumerable<Google.Apis.Calendar.v3.Data.Event> events = LoadEvents(progressTracker, CancellationToken.None);
			DebugHelper?.CollectEvents(events);
			UpdateDefaultTimeBeforeStart();
			SyncStorageCore(events, progressTracker, CancellationToken.None);
		}

		async Task SyncCore(CancellationToken cancellationToken) {
			if(CalendarServiceInternal == null) {
				return;
			}

			ProgressTracker progressTracker = new ProgressTracker(RaiseProgressChanged);
			UpdateDefaultTimeBeforeStart();

			IEnumerable<Google.Apis.Calendar.v3.Data.Event> events = await LoadEventsAsync(progressTracker, cancellationToken);
			DebugHelper?.CollectEvents(events);
			// A cancelled run returns normally, so the caller still stamps LastSyncDate and saves
			// state.
			if(cancellationToken.IsCancellationRequested) {
				return;
			}

			SyncStorageCore(events, progressTracker, cancellationToken);
		}

		/// <summary>
		/// eventIdSet collects every Google id seen, including synthetic ids built from recurrence
		/// exception dates; filteredEvents holds the events still to be matched to appointments;
		/// newEvents holds events deleted locally whose deletion must now be sent to Google.
		/// </summary>
		void SyncStorageCore(IEnumerable<Google.Apis.Calendar.v3.Data.Event> events, ProgressTracker progressTracker, CancellationToken cancellationToken) {
			progressTracker.StartObtainEventsStage();

			HashSet<string> eventIdSet = new HashSet<string>();
			Dictionary<string, Google.Apis.Calendar.v3.Data.Event> filteredEvents = new Dictionary<string, Google.Apis.Calendar.v3.Data.Event>();
			List<Google.Apis.Calendar.v3.Data.Event> newEvents = new List<Google.Apis.Calendar.v3.Data.Event>();
			List<Google.Apis.Calendar.v3.Data.Event> exceptions = new List<Google.Apis.Calendar.v3.Data.Event>();

			if(cancellationToken.IsCancellationRequested) {
				return;
			}

			// eventIdToCleanSet starts as every locally deleted id; each id still present on
			// Google is removed from it, so what is left after the loop names deletions whose
			// event no longer exists on Google and is purged from the tracker.
			Dictionary<string, AppointmentEventSyncItem> patternCache = new Dictionary<string, AppointmentEventSyncItem>();
			HashSet<string> eventIdToCleanSet = new HashSet<string>(AppointmentChangeTracker.DeletedEvents.Select(x => x.Key));

			// Loads Google Events, classify them by event type, and track deleted events.
			foreach(Google.Apis.Calendar.v3.Data.Event gEvent in events) {
				if(cancellationToken.IsCancellationRequested) {
					return;
				}
				// Only the first event with a given id is processed; later events with the same
				// id, including a real event whose id matches a synthetic exception-date event,
				// are skipped.
				if(eventIdSet.Contains(gEvent.Id)) {
					//Filtered out
					continue;
				}
				eventIdSet.Add(gEvent.Id);

				// If an event was previously deleted locally, and after it was deleted, the event was modified on Google and the RaiseConflictDetected method was called to find if the conflict should be processed,
				// the method can return false indicating that the conflict should be ignored, and the event should not be restored on the local side.

				string gETagBeforeLocalDeletion = string.Empty;
				// The value returned is the Google etag recorded when the appointment was deleted
				// locally.
				bool isDeletePending = AppointmentChangeTracker.DeletedEvents.TryGetValue(gEvent.Id, out gETagBeforeLocalDeletion); // was appointment deleted? gETagBeforeLocalDeletion
				if(isDeletePending) {
					eventIdToCleanSet.Remove(gEvent.Id);
					// A changed etag means Google edited the event after the local deletion. Only
					// events that are not series exceptions reach the handler; if it returns true,
					// or there is no handler, the deletion record is dropped and the event is
					// treated as live. For example, deleted at etag A with Google now at B and no
					// handler: the event comes back locally.
					if(gEvent.ETag != gETagBeforeLocalDeletion) { //conflict
						if(string.IsNullOrEmpty(gEvent.RecurringEventId) && RaiseConflictDetected(null, gEvent, ConflictOperationType.Edit)) {
							AppointmentChangeTracker.DeletedEvents.Remove(gEvent.Id);
							isDeletePending = false;

						}
					}
				}
				if(!isDeletePending) {
					// Recurring event patterns and exceptions with additional processing.
					if(gEvent.Recurrence != null) {
						AppointmentEventSyncItem evPat = null;
						if(!patternCache.TryGetValue(gEvent.Id, out evPat)) {
							evPat = new AppointmentEventSyncItem(null, gEvent, TimeZoneEngine);
							patternCache.Add(gEvent.Id, evPat);
						} else {
							evPat.SetPattern(null, gEvent);
						}
						//Record the recurrence info
						EventHelper.EventRecurrenceInfo info = EventHelper.GetEventRecurrenceInfo(gEvent);
						if(info.ExceptionDates != null) {
							foreach(DateTime exDate in info.ExceptionDates.Values) {
								Google.Apis.Calendar.v3.Data.Event restoreEv = EventHelper.CreateExDateEvent(gEvent, exDate,
									info.ExceptionDates.TimeZoneIdentifier, TimeZoneEngine);

								if(!eventIdSet.Contains(restoreEv.Id)) {
									eventIdSet.Add(restoreEv.Id);
									if(AppointmentChangeTracker.DeletedEvents.ContainsKey(restoreEv.Id)) {
										eventIdToCleanSet.Remove(restoreEv.Id);
										evPat.RegisterShouldRestoreException(restoreEv);
									} else {
										// The eventIdSet check above is what keeps Dictionary.Add
										// from throwing on a repeated id.
										filteredEvents.Add(restoreEv.Id, restoreEv);
									}
								}
							}
						}
					}
					filteredEvents.Add(gEvent.Id, gEvent);
				} else {
					// previously deleted event processing
					AppointmentEventSyncItem evPat = null;
					// Locally deleted series exceptions are registered on their pattern item, and
					// a placeholder item with no appointment or event is created when the master
					// has not been seen yet. Other locally deleted events go to newEvents for
					// DeleteEvents.
					if(!string.IsNullOrEmpty(gEvent.RecurringEventId)) {
						if(!patternCache.TryGetValue(gEvent.RecurringEventId, out evPat)) {
							evPat = new AppointmentEventSyncItem(null, null, TimeZoneEngine);
							patternCache.Add(gEvent.RecurringEventId, evPat);
						}
						evPat.RegisterShouldRestoreException(gEvent);
					} else {
						newEvents.Add(gEvent);
					}
				}
			}
			// Runs after the whole feed has been scanned, so only deletions with no matching
			// Google event are cleaned.
			AppointmentChangeTracker.CleanDeletedEvents(eventIdToCleanSet);

			// For a SchedulerStorageBase, pattern exceptions are listed after their pattern; other
			// storages return only the top-level items.
			IList<Appointment> allAppointments = ExpandAppointment(Storage);
			// Only Normal and Pattern appointments go to the event-creation list; unsynchronized
			// exceptions are created later, inside their pattern's pair. appointmentsToDelete,
			// built next, is a deferred query: it is evaluated when counted for progress and again
			// when DeleteAppointments iterates it, after the pair and creation passes.
			List<Appointment> appointmentsWithoutEvents = allAppointments.Where(x => (x.Type == AppointmentType.Normal || x.Type == AppointmentType.Pattern) && IsAppointmentNotSynchronized(x)).ToList(); //not sync appoitments
			List<Appointment> appointmentsWithEvents = allAppointments.Where(x => !IsAppointmentNotSynchronized(x)).ToList(); //sync appoitments

			//Apointment to delete
			IEnumerable<Appointment> appointmentsToDelete = appointmentsWithEvents.Where(x => !x.IsDisposed && !eventIdSet.Contains(AppointmentHelper.GetSyncId(x, this)));

			// Pair appointment and event by id
			List<AppointmentEventSyncItem> appEvPairs = new List<AppointmentEventSyncItem>();
			// A pattern appointment is merged into the cache item for its event, or becomes that
			// item. A non-pattern appointment whose event belongs to a cached series is registered
			// as that series' exception; anything else becomes a top-level pair. Each matched
			// event is removed from filteredEvents so it is not also created as an appointment.
			foreach(Appointment apt in appointmentsWithEvents) {
				Google.Apis.Calendar.v3.Data.Event ev = null;
				if(filteredEvents.TryGetValue(AppointmentHelper.GetSyncId(apt, this), out ev)) {
					AppointmentEventSyncItem evPat = new AppointmentEventSyncItem(apt, ev, TimeZoneEngine);
					AppointmentEventSyncItem evPatRef = null;
					if(apt.Type == AppointmentType.Pattern) {
						// A placeholder added during the event scan is filled in by SetPattern, so
						// both event-side and appointment-side exceptions end up on one item.
						if(!patternCache.TryGetValue(ev.Id, out evPatRef)) {
							evPatRef = evPat;
							patternCache.Add(ev.Id, evPat);
						} else {
							evPatRef.SetPattern(apt, ev);
						}
						appEvPairs.Add(evPatRef);
					} else {
						if(!string.IsNullOrEmpty(ev.RecurringEventId) && patternCache.TryGetValue(ev.RecurringEventId, out evPatRef)) {
							evPatRef.RegisterException(evPat);
						} else {
							appEvPairs.Add(evPat);
						}
					}
					filteredEvents.Remove(ev.Id);
				}
			}

			List<Google.Apis.Calendar.v3.Data.Event> eventsWithoutAppointments = new List<Google.Apis.Calendar.v3.Data.Event>();
			// Unmatched series exceptions attach to their cached pattern and are handled within
			// that pattern's pair; every other unmatched event gets a new appointment.
			foreach(Google.Apis.Calendar.v3.Data.Event gEvent in filteredEvents.Values) {
				if(!string.IsNullOrEmpty(gEvent.RecurringEventId)) {
					AppointmentEventSyncItem pattern = null;
					if(patternCache.TryGetValue(gEvent.RecurringEventId, out pattern)) {
						pattern.RegisterException(gEvent);
						continue;
					}
				}
				eventsWithoutAppointments.Add(gEvent);
			}
			filteredEvents = null; //clear

			// The total used for progress fractions. For example, 10 expanded appointments, 4
			// pairs, 2 unmatched events, 1 appointment to delete, 3 unsynchronized appointments
			// and 0 pending deletions give 20.
			progressTracker?.StartSyncStage(allAppointments.Count + appEvPairs.Count() + eventsWithoutAppointments.Count() + appointmentsToDelete.Count()
				+ appointmentsWithoutEvents.Count + newEvents.Count);
			// Synchronize event-appointment pairs.
			SynchronizeAppointmentEventPairs(appEvPairs, patternCache, progressTracker);

			// Create appointments for new events.
			CreateAppointmentsFor(eventsWithoutAppointments, patternCache, progressTracker);

			// Delete appointments without corresponding events.
			DeleteAppointments(appointmentsToDelete, progressTracker);

			// Create events for new appointments.
			CreateEventsFor(appointmentsWithoutEvents, progressTracker);

			// Delete events without corresponding appointments.
			DeleteEvents(newEvents, patternCache, progressTracker);
			progressTracker?.Done();
		}

		#region Google Calendar event exchange
		/// <summary>
		/// Marks the id processed only after Google accepted the change; a handled failure returns
		/// null and leaves the tracker's record in place.
		/// </summary>
		Google.Apis.Calendar.v3.Data.Event DeleteEvent(Google.Apis.Calendar.v3.Data.Event gEvent) {
			try {
				DeleteEventCore(gEvent);
				AppointmentChangeTracker.MarkProcessed(gEvent.Id);
				return gEvent;
			} catch(Exception ex) {
				if(!RaiseOnException(ex))
					throw;
				return null;
			}
		}
		/// <summary>
		/// Deletion is a status change to cancelled sent with IfMatch on the event's etag, so
		/// Google refuses it if the event changed after it was loaded, and that error reaches
		/// OnException through DeleteEvent.
		/// </summary>
		protected virtual Google.Apis.Calendar.v3.Data.Event DeleteEventCore(Google.Apis.Calendar.v3.Data.Event gEvent) {
			gEvent.Status = "cancelled";
			var request = CalendarServiceInternal.Events.Update(gEvent, CalendarId, gEvent.Id);
			request.ETagAction = Google.Apis.ETagAction.IfMatch;
			return request.Execute();
		}
		/// <summary>
		/// Removes the event with a real Events.Delete instead of a status update, and always
		/// returns null.
		/// </summary>
		protected virtual Google.Apis.Calendar.v3.Data.Event DeleteEventAsException(Google.Apis.Calendar.v3.Data.Event gEvent) {
			CalendarServiceInternal.Events.Delete(CalendarId, gEvent.Id).Execute();
			return null;
		}
		/// <summary>
		/// Returns null when a failure is handled, and CreateEventsFor then leaves the appointment
		/// without a sync id.
		/// </summary>
		protected virtual Google.Apis.Calendar.v3.Data.Event InsertEvent(Google.Apis.Calendar.v3.Data.Event gEvent) {
			try {
				return CalendarServiceInternal.Events.Insert(gEvent, CalendarId).Execute();
			}
			catch(Exception ex) {
				if(!RaiseOnException(ex))
					throw;
				return null;
			}
		}
		#endregion
		/// <summary>
		/// An appointment counts as unsynchronized when it has no sync id, or when it is a changed
		/// or deleted occurrence whose id equals its pattern's. For example, an exception carrying
		/// its pattern's id of p1 has no event of its own yet.
		/// </summary>
		bool IsAppointmentNotSynchronized(Appointment apt) {
			return
				AppointmentHelper.GetSyncId(apt, this) == null
				||
				((apt.Type == AppointmentType.ChangedOccurrence || apt.Type == AppointmentType.DeletedOccurrence)
				&& AppointmentHelper.GetSyncId(apt, this) == AppointmentHelper.GetSyncId(apt.RecurrencePattern, this));
		}

		/// <summary>
		/// Exceptions are included so that synchronized exceptions can be paired and missing ones
		/// deleted like any other appointment.
		/// </summary>
		IList<Appointment> ExpandAppointment(ISchedulerStorageBase storage) {
			if(!(storage is SchedulerStorageBase))
				return storage.Appointments.Items;
			AppointmentCollection appointments = storage.Appointments.Items;
			List<Appointment> expandAppointments = new List<Appointment>(appointments.Count);
			foreach(Appointment apt in appointments) {
				expandAppointments.Add(apt);
				if(apt.Type == AppointmentType.Pattern) {
					expandAppointments.AddRange(apt.GetExceptions());
				}
			}
			return expandAppointments;
		}

		/// <summary>
		/// Each deletion counts as one processed object even though Google is not contacted.
		/// </summary>
		void DeleteAppointments(IEnumerable<Appointment> appointmentsToDelete, ProgressTracker progressTracker) {
			foreach(Appointment apt in appointmentsToDelete) {
				apt.Delete();
				progressTracker?.ReportObjectProcessed(true);
			}
		}

		/// <summary>
		/// Filtered-out appointments still count toward progress. A pattern's exceptions are only
		/// sent after the master is inserted and has its id, and they are handled by the recursive
		/// call.
		/// </summary>
		void CreateEventsFor(IEnumerable<Appointment> appointments, ProgressTracker progressTracker) {
			foreach(Appointment apt in appointments) {
				if(RaiseFilterAppointments(apt, null)) {
					Google.Apis.Calendar.v3.Data.Event gEvent = new Google.Apis.Calendar.v3.Data.Event();
					AssignAppointmentToEvent(gEvent, apt);
					Google.Apis.Calendar.v3.Data.Event insertedEvent = InsertEvent(gEvent);
					if(insertedEvent != null) {
						AppointmentHelper.SetSyncId(apt, this, insertedEvent.Id);
						AppointmentHelper.SetSyncTag(apt, this, insertedEvent.ETag);
						if(apt.Type == AppointmentType.Pattern) {
							CreateEventsFor(apt.GetExceptions(), progressTracker);
						}
					}
				}
				progressTracker?.ReportObjectProcessed(true);
			}
		}

		/// <summary>
		/// A pending deletion that is a series exception gets special handling. If it maps to no
		/// occurrence of the cached pattern, it is cancelled on Google. If the matching local
		/// occurrence is still a plain occurrence, a ChangedOccurrence is created from it and the
		/// event is reconfirmed with the local values. Everything else is cancelled through
		/// DeleteEvent.
		/// </summary>
		void DeleteEvents(IEnumerable<Google.Apis.Calendar.v3.Data.Event> eventsToDelete, Dictionary<string, AppointmentEventSyncItem> patternCache, ProgressTracker progressTracker) {
			foreach(Google.Apis.Calendar.v3.Data.Event gEvent in eventsToDelete) {
				if(!string.IsNullOrEmpty(gEvent.RecurringEventId)) {
					AppointmentEventSyncItem pattern = null;
					if(patternCache.TryGetValue(gEvent.RecurringEventId, out pattern)) {
						Appointment parentApt = pattern.Appointment;
						// A negative index means the event does not fall on any occurrence of the
						// parent pattern.
						int occurrenceIndex = EventHelper.CalcChangeOccurrenceIndex(parentApt, gEvent, TimeZoneEngine);
						if(occurrenceIndex < 0) {
							progressTracker?.ReportObjectProcessed(true);
							DeleteEvent(gEvent);
							continue;
						} else {
							Appointment destAppointment = parentApt.GetOccurrence(occurrenceIndex);
							if(destAppointment.IsOccurrence) {
								try {
									Appointment newExceptionAppointment = parentApt.CreateException(AppointmentType.ChangedOccurrence, occurrenceIndex);
									AssignAppointmentToEvent(gEvent, newExceptionAppointment);
									gEvent.Status = "confirmed";
									Google.Apis.Calendar.v3.Data.Event updatedGEvent = null;
									try {
										updatedGEvent = UpdateEvent(gEvent);
									} catch(Google.GoogleApiException) {
										// After an API error the current server copy is read; its
										// values are copied into the new exception only if it is
										// still confirmed, and its id and etag are stored either
										// way.
										updatedGEvent = CalendarServiceInternal.Events.Get(CalendarId, gEvent.Id).Execute();
										if(updatedGEvent.Status == "confirmed")
											AssignEventToAppointment(newExceptionAppointment, updatedGEvent);
									}
									AppointmentHelper.SetSyncId(newExceptionAppointment, this, updatedGEvent.Id);
									AppointmentHelper.SetSyncTag(newExceptionAppointment, this, updatedGEvent.ETag);
									progressTracker?.ReportObjectProcessed(true);
									AppointmentChangeTracker.MarkProcessed(gEvent.Id);
								} catch(Exception ex) {
									if(!RaiseOnException(ex))
										throw;
								}
								continue;
							}
						}
					}
				}
				DeleteEvent(gEvent);
			}
		}

		/// <summary>
		/// Each pair is isolated: a failure is collected by DebugHelper and raised through
		/// OnException, and a handled failure moves on to the next pair without marking that event
		/// processed.
		/// </summary>
		void SynchronizeAppointmentEventPairs(List<AppointmentEventSyncItem> appointmentEventPairList, Dictionary<string, AppointmentEventSyncItem> patternCache, ProgressTracker progressTracker, bool forceAssign = false) {
			foreach(AppointmentEventSyncItem apEv in appointmentEventPairList) {
				try {
					SynchronizeAppointmentEventPair(patternCache, forceAssign, apEv, progressTracker);
					AppointmentChangeTracker.MarkProcessed(apEv.Event.Id);
				} catch(Exception ex) {
					DebugHelper?.CollectErrorEvent(apEv.Event);
					if(!RaiseOnException(ex))
						throw;
					continue;
				}
			}
		}

		/// <summary>
		/// Decides which side wins for one pair, then, for a pattern, reconciles its exceptions:
		/// restored ones, Google-side new ones, local unsynchronized ones and already paired ones.
		/// </summary>
		void SynchronizeAppointmentEventPair(Dictionary<string, AppointmentEventSyncItem> patternCache, bool forceAssign, AppointmentEventSyncItem apEv, ProgressTracker progress) {
			Appointment apt = apEv.Appointment;
			Google.Apis.Calendar.v3.Data.Event gEvent = apEv.Event;
			bool ignoreConflict = false;
			bool needSync = true; // need to sync appointment/Event pair

			string syncId = AppointmentHelper.GetSyncId(apt, this);

			//------------------------handle event as occurrence in master pattern-----
			if(apEv.AppointmentClone != null && !string.IsNullOrEmpty(gEvent.RecurringEventId)) {
				Appointment pattern = patternCache[gEvent.RecurringEventId]?.Appointment;
				int occurrenceIndex = EventHelper.CalcChangeOccurrenceIndex(pattern, gEvent, TimeZoneEngine);
				if(occurrenceIndex < 0)
					return;

				AppointmentType type = gEvent.Status == "cancelled" ? AppointmentType.DeletedOccurrence : AppointmentType.ChangedOccurrence;
				Appointment ex = pattern?.CreateException(type, occurrenceIndex);
				if(type == AppointmentType.ChangedOccurrence) {
					AssignEventToAppointment(ex, gEvent);
				}

				AppointmentHelper.SetSyncId(ex, this, syncId);
				AppointmentHelper.SetSyncTag(ex, this, gEvent.ETag);
				return;
			}
			// An etag that differs from the stored one means Google changed the event. If the
			// tracker also recorded a local change or deletion, ConflictDetected decides, and true
			// means Google wins; otherwise Google wins outright. With equal etags, a pair that
			// Compare finds equal needs nothing, and one it finds different is a local edit to
			// push. For example, stored X with Google Y and no local record: the event overwrites
			// the appointment.
			if(AppointmentHelper.GetSyncTag(apt, this) != gEvent.ETag) { //tag in code different from gEvent.Etag //syn with GCalendar
				// conflict checking, if both this event and ap are changed, determined by the event tag change
				if(AppointmentChangeTracker.ChangedEvents.ContainsKey(syncId)
					|| AppointmentChangeTracker.DeletedEvents.ContainsKey(syncId)) {
					ignoreConflict = RaiseConflictDetected(apt, gEvent, ConflictOperationType.Edit);
				} else { //no conflict
					ignoreConflict = true;
				}
			} else if(!forceAssign && Compare(apt, gEvent)) {
				// forceAssign skips the equality test, so an item passed with it is always written
				// one way or the other.
				needSync = false; //  if forceAssign , ignore sync apt without changing
			}

			bool occurrenceChanged = false;
			if(needSync) { // if needed, sync the apt;
				if(ignoreConflict) {

					// For a pattern, changed occurrences are cloned into the item before the
					// event's recurrence is written over the appointment.
					if(apt.Type == AppointmentType.Pattern) {
						apEv.CloneChangedOccurrence();
						AssignEventToAppointment(apt, gEvent);
					} else {
						AssignEventToAppointment(apt, gEvent);
					}
				}
				else {
					// Local wins: the appointment is written into the event and updated on Google,
					// and the returned id and etag are stored. For a pattern, exception event ids
					// are refreshed, and occurrenceChanged makes restored exceptions take their
					// new etag instead of the recorded one.
					AssignAppointmentToEvent(gEvent, apt);

					Google.Apis.Calendar.v3.Data.Event updatedGEvent = UpdateEvent(gEvent);
					AppointmentHelper.SetSyncId(apt, this, updatedGEvent.Id);
					AppointmentHelper.SetSyncTag(apt, this, updatedGEvent.ETag);
					if(apt.Type == AppointmentType.Pattern) {
						apEv.ReplaceEventIds(LoadEvent, this);
						occurrenceChanged = true;
					}
				}
			}
			progress.ReportPairProcessed(needSync);

			// if it is needed, synchronize exceptions ( deleted, new Exceptions, EventExceptions, RestoreExceptions)
			if(apt.Type == AppointmentType.Pattern) {
				// Starts from every local exception with no event of its own; the loops below
				// remove those matched to Google exceptions, and the rest get new events.
				List<Appointment> notSyncApt = apt.GetExceptions().Where(x => IsAppointmentNotSynchronized(x)).ToList();

				// Iterating backwards lets RemoveAt drop the current item without shifting items
				// not yet visited.
				for(int i = apEv.RestoreExceptions.Count - 1; i >= 0; i--) {
					Google.Apis.Calendar.v3.Data.Event gEventFromCollection = apEv.RestoreExceptions[i];
					int occurrenceIndex = EventHelper.CalcChangeOccurrenceIndex(apt, gEventFromCollection, TimeZoneEngine);
					if(occurrenceIndex >= 0) {
						Appointment ex = apt.FindException(occurrenceIndex);
						if(ex == null) {
							ex = apt.GetOccurrence(occurrenceIndex);
						} else {
							notSyncApt.Remove(ex);
						}
						string gETag = string.Empty;
						// A restored exception with a deletion record is linked to the local
						// exception or occurrence and queued as a regular exception pair. Items
						// with no record stay in RestoreExceptions for the final loop.
						if(AppointmentChangeTracker.DeletedEvents.TryGetValue(gEventFromCollection.Id, out gETag)) {
							if(occurrenceChanged) {
								// new eTag. that comes from updating recurrence event
								AppointmentHelper.SetSyncTag(ex, this, gEventFromCollection.ETag);
							} else {
								// original eTag
								AppointmentHelper.SetSyncTag(ex, this, gETag);
							}
							AppointmentHelper.SetSyncId(ex, this, gEventFromCollection.Id);
							apEv.RestoreExceptions.RemoveAt(i);
							apEv.Exceptions.Add(new AppointmentEventSyncItem(ex, gEventFromCollection, TimeZoneEngine)); //sync exceptions
						}
					} else {
						// An event that maps to no occurrence is dropped and marked processed, so
						// its deletion record is cleared.
						apEv.RestoreExceptions.RemoveAt(i);
						AppointmentChangeTracker.MarkProcessed(gEventFromCollection.Id);
					}
				}
				// A Google exception is matched to a local exception at the same index. A deleted
				// one meeting a cancelled one is simply linked. A changed one is a conflict: if
				// Google is valid, the local exception is not sent; otherwise the Google exception
				// is not applied.
				for(int i = apEv.NewEventExceptions.Count - 1; i >= 0; i--) {
					Google.Apis.Calendar.v3.Data.Event gEventFromCollection = apEv.NewEventExceptions[i];
					if(!string.IsNullOrEmpty(gEventFromCollection.RecurringEventId)) {
						int occurrenceIndex = EventHelper.CalcChangeOccurrenceIndex(apt, gEventFromCollection, TimeZoneEngine);
						if(occurrenceIndex >= 0) {
							Appointment ex = apt.FindException(occurrenceIndex);
							if(ex != null) {
								if(ex.Type == AppointmentType.DeletedOccurrence
								   && gEventFromCollection.Status == "cancelled") {
									if(notSyncApt.Contains(ex)) {
										notSyncApt.Remove(ex);
										apEv.NewEventExceptions.RemoveAt(i);
										AppointmentHelper.SetSyncId(ex, this, gEventFromCollection.Id);
										AppointmentHelper.SetSyncTag(ex, this, gEventFromCollection.ETag);
									}
								}
								// exception conflict
								else if(ex.Type == AppointmentType.ChangedOccurrence) {
									bool googleExceptionIsValid = RaiseConflictDetected(ex, gEventFromCollection, ConflictOperationType.New);
									if(googleExceptionIsValid) {
										notSyncApt.Remove(ex);
									}
									else {
										apEv.NewEventExceptions.RemoveAt(i);
									}
								}
							}
						}
					}
				}
				// create events for leftover appointments
				CreateEventsFor(notSyncApt, progress);
				// synchronize exception events
				SynchronizeAppointmentEventPairs(apEv.Exceptions, patternCache, progress);
				// process new exceptions
				CreateAppointmentsFor(apEv.NewEventExceptions, patternCache, progress);

				// create a changed occurrence for each remaining restored exception
				foreach(Google.Apis.Calendar.v3.Data.Event gEventFromCollection in apEv.RestoreExceptions) {
					// Remaining restored exceptions get a fresh ChangedOccurrence carrying the
					// event id and, when recorded, the etag from deletion time. They are then
					// synced with forceAssign so one side always overwrites the other.
					int occurrenceIndex = EventHelper.CalcChangeOccurrenceIndex(apt, gEventFromCollection, TimeZoneEngine);
					Appointment ex = apt.CreateException(AppointmentType.ChangedOccurrence, occurrenceIndex);
					string gETag = string.Empty;
					AppointmentHelper.SetSyncId(ex, this, gEventFromCollection.Id);
					if(AppointmentChangeTracker.DeletedEvents.TryGetValue(gEventFromCollection.Id, out gETag)) {
						AppointmentHelper.SetSyncTag(ex, this, gETag);
					}
					SynchronizeAppointmentEventPairs(new List<AppointmentEventSyncItem>() { new AppointmentEventSyncItem(ex, gEventFromCollection, TimeZoneEngine) }, patternCache, progress, true);
				}
			}
		}

		/// <summary>
		/// ComparerEventAndAppointment handlers receive the built-in result and may override it;
		/// true means no sync is needed.
		/// </summary>
		bool Compare(Appointment apt, Google.Apis.Calendar.v3.Data.Event ev) {
			bool result = AppointmentEventComparer.Compare(apt, ev, this);
			result = RaiseCompareEventAndAppointment(apt, ev, result);
			return result;
		}
		/// <summary>
		/// Built-in mapping runs first, and AppointmentValuesRequested handlers may then adjust the
		/// event before it is sent.
		/// </summary>
		void AssignAppointmentToEvent(Google.Apis.Calendar.v3.Data.Event ev, Appointment apt) {
			AppointmentEventMapper.AssignAppointmentToEvent(this, ev, apt);
			RaiseAppointmentValuesRequested(ev, apt);
		}
		/// <summary>
		/// Built-in mapping runs first, and EventValuesRequested handlers may then adjust the
		/// appointment.
		/// </summary>
		void AssignEventToAppointment(Appointment apt, Google.Apis.Calendar.v3.Data.Event ev) {
			AppointmentEventMapper.AssignEventToAppointment(this, apt, ev);
			RaiseEventValuesRequested(ev, apt);
		}
		void RaiseAppointmentValuesRequested(Google.Apis.Calendar.v3.Data.Event ev, Appointment apt) {
			AppointmentValuesRequestedEventHandler handler = (AppointmentValuesRequestedEventHandler)Events[onAppointmentValuesRequested];
			if(handler == null) return;
			handler(this, new ObjectValuesRequestedEventArgs(apt, ev));
		}

		/// <summary>
		/// With no handler, or a handler that does not set Cancel, the item is processed.
		/// </summary>
		bool RaiseFilterAppointments(Appointment apt, Google.Apis.Calendar.v3.Data.Event gEvent) {
			EventHandler<FilterAppointmentsEventArgs> handler = (EventHandler<FilterAppointmentsEventArgs>)Events[onFilterAppointments];
			if(handler == null) return true;
			FilterAppointmentsEventArgs ea = new FilterAppointmentsEventArgs(apt, gEvent);
			handler(this, ea);
			return !ea.Cancel;
		}

		void RaiseEventValuesRequested(Google.Apis.Calendar.v3.Data.Event ev, Appointment apt) {
			EventValueRequestedEventHandler handler = (EventValueRequestedEventHandler)Events[onEventValuesRequested];
			if(handler == null) return;
			handler(this, new ObjectValuesRequestedEventArgs(apt, ev));
		}
		bool RaiseCompareEventAndAppointment(Appointment apt, Google.Apis.Calendar.v3.Data.Event ev, bool result) {
			CompareEventAndAppointmentEventHandler handler = (CompareEventAndAppointmentEventHandler)Events[onCompareEventAndAppointment];
			if(handler == null) return result;
			CompareEventAndAppointmentEventArgs args = new CompareEventAndAppointmentEventArgs(apt, ev);
			args.IsEqual = result;
			handler(this, args);
			return args.IsEqual;
		}
		/// <summary>
		/// All three values are required; an empty CalendarId counts as missing.
		/// </summary>
		bool CanSync() {
			return CalendarServiceInternal != null && Storage != null && !string.IsNullOrEmpty(CalendarId);
		}
		/// <summary>
		/// Progress is reported before the filter, so skipped events still count. Events with a
		/// recurrence become new patterns. Series exceptions are applied only when their pattern is
		/// cached, by reusing an existing exception or creating one at the occurrence index.
		/// Anything else becomes a Normal appointment.
		/// </summary>
		void CreateAppointmentsFor(IEnumerable<Google.Apis.Calendar.v3.Data.Event> events, Dictionary<string, AppointmentEventSyncItem> patternCache, ProgressTracker progress) {
			Dictionary<string, List<Google.Apis.Calendar.v3.Data.Event>> waitEvents =
				new Dictionary<string, List<Google.Apis.Calendar.v3.Data.Event>>();
			foreach(Google.Apis.Calendar.v3.Data.Event gEvent in events) {
				try {

					progress?.ReportObjectProcessed(true);

					if(!RaiseFilterAppointments(null, gEvent)) {
						continue;
					}

					Appointment apt = null;
					AppointmentEventSyncItem pattern = null;
					//recurrent appointment
					if(gEvent.Recurrence != null) {
						apt = Storage.CreateAppointment(AppointmentType.Pattern);
						if(!patternCache.TryGetValue(gEvent.Id, out pattern)) {
							pattern = new AppointmentEventSyncItem(apt, gEvent, TimeZoneEngine);
							patternCache.Add(gEvent.Id, pattern);
						}
						pattern.SetPattern(apt, gEvent);
					}
					//event exception
					else if(gEvent.RecurringEventId != null) {
						Appointment patternApt = null;
						AppointmentEventSyncItem parentPattern;
						if(patternCache.TryGetValue(gEvent.RecurringEventId, out parentPattern)) {
							patternApt = parentPattern.Appointment;
							bool cancelled = gEvent.Status == "cancelled";
							int occurrenceIndex = EventHelper.CalcChangeOccurrenceIndex(patternApt, gEvent, TimeZoneEngine);

							if(occurrenceIndex >= 0) {
								apt = patternApt.GetOccurrence(occurrenceIndex);
								if(apt == null)
									apt = patternApt.FindException(occurrenceIndex);
								// A plain occurrence must be turned into an exception before event
								// values can be stored on it; a cancelled event yields a
								// DeletedOccurrence.
								if(apt.Type == AppointmentType.Occurrence) {
									apt = patternApt.CreateException(cancelled ? AppointmentType.DeletedOccurrence : AppointmentType.ChangedOccurrence, occurrenceIndex);
								}
							}
						}
					}
					//normal appointments
					else {
						apt = Storage.CreateAppointment(AppointmentType.Normal);
					}
					if(apt == null)
						continue;
					AssignEventToAppointment(apt, gEvent);
					// Deleted occurrences and changed occurrences already belong to their pattern,
					// so only new top-level appointments are added to storage.
					if(apt.Type == AppointmentType.DeletedOccurrence) continue;
					if(apt.Type != AppointmentType.ChangedOccurrence) {
						Storage.Appointments.Add(apt);
					}
					// Exceptions queued on a newly created pattern can only be placed once the
					// pattern exists, so they are created here, without progress reporting.
					if(pattern != null && pattern.NewEventExceptions.Count > 0) {
						CreateAppointmentsFor(pattern.NewEventExceptions, patternCache, null);
					}
				} catch(Exception ex) {
					DebugHelper?.CollectErrorEvent(gEvent);
					if(!RaiseOnException(ex))
						throw;
				}
			}
		}

		/// <summary>
		/// Reminders with no minute value are skipped; for example, default reminders of 10 and 30
		/// minutes give offsets of 0:10 and 0:30. Any failure leaves null instead of stopping the
		/// sync.
		/// </summary>
		void UpdateDefaultTimeBeforeStart() {
			try {
				DefaultTimeBeforeStart = GetCalendarListEntry().DefaultReminders
										.Where(x => x.Minutes.HasValue)
										.Select(x => TimeSpan.FromMinutes((double)x.Minutes.Value))
										.ToList();
			} catch {
				DefaultTimeBeforeStart = null;
			}
		}
		private void SubscribeAppointmentChangeTrackerEvents(AppointmentChangeTrackerBase appointmentChangeTracker) {
			if(appointmentChangeTracker == null) return;
			appointmentChangeTracker.StateChanged += OnAppointmentChangeTrackerStateChanged;
		}
		private void UnsubscribeAppointmentChangeTrackerEvents(AppointmentChangeTrackerBase appointmentChangeTracker) {
			if(appointmentChangeTracker == null) return;
			appointmentChangeTracker.StateChanged -= OnAppointmentChangeTrackerStateChanged;
		}

		/// <summary>
		/// In Auto mode each tracker state change rewrites the state file, in addition to the save
		/// after a sync.
		/// </summary>
		private void OnAppointmentChangeTrackerStateChanged(object sender, EventArgs e) {
			SaveStateIfNeeded();
		}

		private void SaveStateIfNeeded() {
			if(StateTrackingMode != StateTrackingMode.Auto) return;
			Save();
		}

		private void LoadStateIfNeeded() {
			if(StateTrackingMode != StateTrackingMode.Auto) return;
			Load();
		}


		/// <summary>
		/// With no handler the Google event is treated as valid, so Google's version wins conflicts
		/// by default.
		/// </summary>
		bool RaiseConflictDetected(Appointment appointment, Google.Apis.Calendar.v3.Data.Event gEvent, ConflictOperationType synchronizationType) {
			ConflictDetectedEventHandler handler = (ConflictDetectedEventHandler)Events[onConflictDetected];
			if(handler == null) return true;
			ConflictDetectedEventArgs ea = new ConflictDetectedEventArgs(appointment, gEvent, synchronizationType);
			handler(this, ea);
			return ea.GoogleEventIsValid;
		}

		/// <summary>
		/// With no handler, or one that leaves Handled false, this returns false and the caller
		/// rethrows the exception.
		/// </summary>
		bool RaiseOnException(Exception e) {
			OnExceptionEventHandler handler = (OnExceptionEventHandler)Events[onException];
			if(handler == null) return false;
			var args = new SynchronizationExceptionEventArgs(e);
			handler(this, args);
			return args.Handled;
		}

		/// <summary>
		/// The fractional progress is scaled and truncated to a percentage; for example, 0.375
		/// becomes 37.
		/// </summary>
		void RaiseProgressChanged(SyncProgressDetail detail) {
			var handler = (EventHandler<ProgressChangedEventArgs>)Events[onProgressChanged];
			if(handler == null) return;
			handler(this, new ProgressChangedEventArgs() {
				Progress = (int)(detail.TotalProgress * 100),
				SyncedObjectCount = detail.SyncedObjectCount
			});
		}
	}
}
