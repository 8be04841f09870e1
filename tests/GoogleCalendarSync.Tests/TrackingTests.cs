/*
 * Tests how DXGoogleCalendarSync tracks local changes between synchronizations. Most tests first
 * pull remote events into a scheduler storage through the Calendar helper. They then edit or
 * delete appointments locally and events remotely, and check either the pending records written by
 * Save or what the next Synchronize leaves on both sides. ConflictDetected handlers choose the
 * winning side when both sides changed. Save and Load carry pending state to a new sync instance,
 * and Auto mode keeps that state in a file in the current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DevExpress.XtraScheduler;
using DevExpress.XtraScheduler.GoogleCalendar;
using Google.Apis.Calendar.v3.Data;
using Xunit;

namespace GoogleCalendarSync.Tests {
	public class TrackingTests {
		/// <summary>
		/// A calendar whose events A and B are already pulled into the storage.
		/// </summary>
		static Calendar Pulled(ISchedulerStorageBase storage = null) {
			Calendar calendar = new Calendar(storage);
			calendar.Insert(Calendar.NewEvent("A", Calendar.Day));
			calendar.Insert(Calendar.NewEvent("B", Calendar.Day.AddHours(2)));
			// After this first Synchronize both events have appointments in the storage, so the
			// later edits in each test act on items that are already synced.
			calendar.Sync.Synchronize();
			return calendar;
		}
		static void ChangeRemote(Calendar calendar, string summary, string newSummary) {
			// Single throws unless exactly one remote event has this summary, so summaries must be
			// unique in the calendar.
			Event ev = calendar.Events.Single(x => x.Summary == summary);
			ev.Summary = newSummary;
			// Only the remote copy changes; the local appointment keeps its old subject until the
			// next Synchronize.
			calendar.Update(ev);
		}
		/// <summary>
		/// The ids of the pending records in the saved state, by list.
		/// </summary>
		static ILookup<string, string> SavedState(DXGoogleCalendarSync sync) {
			MemoryStream stream = new MemoryStream();
			sync.Save(stream);
			// Save leaves the position at the end of the stream, so without rewinding
			// XDocument.Load would read nothing.
			stream.Position = 0;
			// Groups each EventInfo Id by the name of its parent element, such as
			// UpdatedEventInfos or DeletedEventInfos; a missing key yields an empty sequence, so
			// an absent list compares as empty.
			return XDocument.Load(stream).Descendants("EventInfo").ToLookup(x => x.Parent.Name.LocalName, x => (string)x.Attribute("Id"));
		}

		[Fact]
		public void SchedulerStorageTracksEditsAndDeletions() {
			Calendar calendar = Pulled(new SchedulerStorage());
			Appointment a = calendar.Find("A"), b = calendar.Find("B");
			a.Location = "Hall";
			b.Delete();

			ILookup<string, string> state = SavedState(calendar.Sync);
			Assert.Equal(new[] { Calendar.SyncId(a) }, state["UpdatedEventInfos"]);
			Assert.Equal(new[] { Calendar.SyncId(b) }, state["DeletedEventInfos"]);
			calendar.Sync.Synchronize();

			Assert.Equal("Hall", Assert.Single(calendar.Events).Location);
			// The deleted event still exists remotely with status cancelled, so Get finds it even
			// though Events listed only A above.
			Assert.Equal("cancelled", calendar.Get(Calendar.SyncId(b)).Status);
			// A successful sync leaves no pending EventInfo records.
			Assert.Empty(SavedState(calendar.Sync));
		}

		[Fact]
		public void DataStorageTracksEditsAndDeletedOccurrences() {
			Calendar calendar = new Calendar(new SchedulerDataStorage());
			Event series = Calendar.NewEvent("Series", Calendar.Day);
			series.Recurrence = new List<string>() { "RRULE:FREQ=DAILY;COUNT=3" };
			series = calendar.Insert(series);
			// An exception of the three-day series: its OriginalStartTime is the second
			// occurrence, and it is moved one hour later.
			Event changed = calendar.Insert(new Event() { Summary = "Changed", RecurringEventId = series.Id, OriginalStartTime = new EventDateTime() { DateTime = Calendar.Day.AddDays(1) },
				Start = new EventDateTime() { DateTime = Calendar.Day.AddDays(1).AddHours(1) }, End = new EventDateTime() { DateTime = Calendar.Day.AddDays(1).AddHours(2) } });
			calendar.Sync.Synchronize();
			calendar.Find("Series").Subject = "Series renamed";
			calendar.Find("Changed").Delete();

			ILookup<string, string> state = SavedState(calendar.Sync);
			// Renaming the pattern is recorded under the series id, while deleting the changed
			// occurrence is recorded under the exception's own id.
			Assert.Equal(new[] { series.Id }, state["UpdatedEventInfos"]);
			Assert.Equal(new[] { changed.Id }, state["DeletedEventInfos"]);
			calendar.Sync.Synchronize();

			Assert.Equal("Series renamed", calendar.Get(series.Id).Summary);
			Assert.Equal("cancelled", calendar.Get(changed.Id).Status);
		}

		[Fact]
		public void ConflictsLetTheHandlerChooseTheSide() {
			Calendar calendar = Pulled();
			calendar.Find("A").Subject = "A local";
			calendar.Find("B").Subject = "B local";
			ChangeRemote(calendar, "A", "A remote");
			ChangeRemote(calendar, "B", "B remote");
			List<ConflictDetectedEventArgs> conflicts = new List<ConflictDetectedEventArgs>();
			calendar.Sync.ConflictDetected += (s, e) => {
				conflicts.Add(e);
				// Google's version is kept only for B, so A resolves to the local subject and B to
				// the remote one, and both sides end with the same pair.
				e.GoogleEventIsValid = e.Appointment.Subject == "B local";
			};

			calendar.Sync.Synchronize();

			Assert.Equal(new[] { ConflictOperationType.Edit, ConflictOperationType.Edit }, conflicts.Select(x => x.ConflictOperationType));
			Assert.Equal(new[] { "A local", "B remote" }, calendar.Appointments.Select(x => x.Subject).OrderBy(x => x));
			Assert.Equal(new[] { "A local", "B remote" }, calendar.Events.Select(x => x.Summary).OrderBy(x => x));
		}

		[Fact]
		public void EventChangedAfterLocalDeletionComesBackUnlessTheHandlerRefuses() {
			Calendar calendar = Pulled();
			calendar.Find("A").Delete();
			calendar.Find("B").Delete();
			ChangeRemote(calendar, "A", "A remote");
			ChangeRemote(calendar, "B", "B remote");
			// Setting GoogleEventIsValid to true restores the remotely changed A; false lets B's
			// local deletion reach Google, so only A survives.
			calendar.Sync.ConflictDetected += (s, e) => e.GoogleEventIsValid = e.Event.Summary == "A remote";

			calendar.Sync.Synchronize();

			Assert.Equal("A remote", Assert.Single(calendar.Appointments).Subject);
			Assert.Equal("A remote", Assert.Single(calendar.Events).Summary);
		}

		[Fact]
		public void StateRoundTripsThroughAStream() {
			Calendar calendar = Pulled();
			calendar.Find("A").Subject = "A local";
			calendar.Find("B").Delete();
			ChangeRemote(calendar, "A", "A remote");
			MemoryStream stream = new MemoryStream();
			calendar.Sync.Save(stream);
			stream.Position = 0;

			// Load hands this fresh instance the pending update for A and deletion for B.
			DXGoogleCalendarSync restarted = new DXGoogleCalendarSync() { StateTrackingMode = StateTrackingMode.Manual, Storage = calendar.Storage, CalendarService = calendar.Service, CalendarId = Calendar.Id };
			restarted.Load(stream);
			int conflicts = 0;
			restarted.ConflictDetected += (s, e) => conflicts++;
			restarted.Synchronize();

			// Only A changed on both sides, so it raises the single conflict; the handler leaves
			// the choice alone, and the asserts show the remote text wins while B's deletion goes
			// through.
			Assert.Equal(1, conflicts);
			Assert.Equal("A remote", Assert.Single(calendar.Appointments).Subject);
			Assert.Equal("A remote", Assert.Single(calendar.Events).Summary);
		}

		[Fact]
		public void AutoModeKeepsTheDefaultFileAndManualLeavesItAlone() {
			string previous = Environment.CurrentDirectory;
			// Auto mode writes DXGoogleCalendarSync.xml in the current directory, so the test
			// works in a fresh temp folder and restores the previous directory in finally.
			string folder = Directory.CreateTempSubdirectory().FullName;
			Environment.CurrentDirectory = folder;
			try {
				string file = Path.Combine(folder, "DXGoogleCalendarSync.xml");
				Calendar manual = Pulled();
				manual.Find("A").Delete();
				// The sync built by Pulled writes no file, even after a tracked deletion.
				Assert.False(File.Exists(file));

				Calendar calendar = new Calendar();
				calendar.Sync.StateTrackingMode = StateTrackingMode.Auto;
				calendar.Insert(Calendar.NewEvent("A", Calendar.Day));
				calendar.Sync.Synchronize();
				Assert.True(File.Exists(file));
				calendar.Find("A").Delete();

				// This instance has no mode set, yet it applies A's deletion from the file, and
				// afterwards the file holds no pending records.
				DXGoogleCalendarSync restarted = new DXGoogleCalendarSync() { Storage = calendar.Storage, CalendarService = calendar.Service, CalendarId = Calendar.Id };
				restarted.Synchronize();
				Assert.Empty(calendar.Events);
				Assert.DoesNotContain("<EventInfo", File.ReadAllText(file));
			} finally {
				Environment.CurrentDirectory = previous;
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void UnreadableStateGoesToOnException() {
			Calendar calendar = Pulled();
			calendar.Find("A").Delete();
			MemoryStream garbage = new MemoryStream(Encoding.UTF8.GetBytes("not xml"));

			// Without a handler, unreadable state throws and the existing pending deletion stays.
			Assert.Throws<InvalidOperationException>(() => calendar.Sync.Load(garbage));
			Assert.Single(SavedState(calendar.Sync));

			garbage.Position = 0;
			calendar.Sync.OnException += (s, e) => e.Handled = true;
			// Once OnException marks the error handled, Load no longer throws, but the pending
			// state is cleared.
			calendar.Sync.Load(garbage);
			Assert.Empty(SavedState(calendar.Sync));
		}
	}
}
