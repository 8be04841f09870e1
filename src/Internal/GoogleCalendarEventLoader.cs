/*
 * Loads events from a Google calendar through the Calendar API. LoadEvents and LoadEventsAsync
 * request pages with deleted events excluded, following NextPageToken until none is returned. Both
 * report each page's size to an optional ProgressTracker. Cancellation returns the events gathered
 * so far; an API error is recorded in LastErrorMessage and rethrown. LoadEvent fetches one event
 * by id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	class GoogleCalendarEventLoader {
		public GoogleCalendarEventLoader(CalendarService service, ProgressTracker progressTracker) {
			this.Service = service;
			this.ProgressTracker = progressTracker;
		}

		public CalendarService Service { get; private set; }
		/// <summary>
		/// Holds the message of the last GoogleApiException raised while paging; LoadEvent does not
		/// set it.
		/// </summary>
		public string LastErrorMessage { get; private set; }
		ProgressTracker ProgressTracker { get; set; }

		public IEnumerable<Event> LoadEvents(string calendarId, CancellationToken cancellationToken) {
			List<Event> allEvents = new List<Event>();
			string pageToken = null;
			do {
				EventsResource.ListRequest request = Service.Events.List(calendarId);
				// A null token on the first pass asks for the first page.
				request.PageToken = pageToken;
				request.ShowDeleted = false;
				Events events = null;
				try {
					// After a swallowed cancellation the token is unchanged: the loop either ends,
					// when no page token exists yet, or repeats and returns here.
					if (cancellationToken.IsCancellationRequested)
						return allEvents;
					events = request.Execute();
					allEvents.AddRange(events.Items);
					// Called once per page, so a tracker sees page sizes and not one total.
					ProgressTracker?.ReportReadEvents(events.Items.Count);
					pageToken = events.NextPageToken;
				}
				catch (System.Threading.Tasks.TaskCanceledException) when (cancellationToken.IsCancellationRequested) {
				}
				catch (Google.GoogleApiException ex) {
					// An API error stops paging. The message is kept and the error is thrown to the
					// caller, since a partial list would read as events deleted on Google.
					LastErrorMessage = ex.Message;
					throw;
				}
			} while (pageToken != null);
			return allEvents;

		}

		public async Task<IEnumerable<Event>> LoadEventsAsync(string calendarId, CancellationToken cancellationToken) {
			List<Event> result = new List<Event>();
			string pageToken = null;
			do {
				EventsResource.ListRequest request = Service.Events.List(calendarId);
				request.PageToken = pageToken;
				request.ShowDeleted = false;
				Events events = null;
				try {
					if (cancellationToken.IsCancellationRequested)
						return result;
					// The same paging, cancellation and error handling as LoadEvents, awaited per
					// page.
					events = await request.ExecuteAsync();
					result.AddRange(events.Items);
					ProgressTracker?.ReportReadEvents(events.Items.Count);
					pageToken = events.NextPageToken;
				}
				catch (System.Threading.Tasks.TaskCanceledException) when (cancellationToken.IsCancellationRequested) {
				}
				catch (Google.GoogleApiException ex) {
					LastErrorMessage = ex.Message;
					throw;
				}
			} while (pageToken != null);
			return result;

		}

		/// <summary>
		/// Any error here propagates to the caller unchanged.
		/// </summary>
		public Event LoadEvent(string calendarId, string eventId) {
			EventsResource.GetRequest getRequest = Service.Events.Get(calendarId, eventId);
			return getRequest.Execute();
		}
	}
}
