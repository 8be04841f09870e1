// Stand-in for the Google Calendar API v3 client and the calendar server behind it (neither can be
// had here). Calendars live in memory, one store per service; a calendar id names a calendar that
// starts empty. The server's work is done here: ids, ETags, If-Match, paging, which cancelled
// events a list shows, and the ids of a series' instances, which are cancelled or deleted with it.
// Every call hands back copies, as a round trip would, so editing a returned event changes nothing
// until it is sent back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3 {
	public class CalendarService {
		readonly Dictionary<string, CalendarStore> calendars = new Dictionary<string, CalendarStore>();

		public CalendarService() {
			Events = new EventsResource(this);
			CalendarList = new CalendarListResource(this);
		}

		public EventsResource Events { get; }
		public CalendarListResource CalendarList { get; }

		/// <summary>
		/// Runs a server call on a calendar under the service's lock.
		/// </summary>
		internal T Call<T>(string calendarId, Func<CalendarStore, T> call) {
			lock(calendars) {
				if(!calendars.TryGetValue(calendarId, out CalendarStore store))
					calendars.Add(calendarId, store = new CalendarStore());
				return call(store);
			}
		}

		internal static T Copy<T>(T value) {
			return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
		}
	}

	class CalendarStore {
		int lastTag;

		public List<Event> Events { get; } = new List<Event>();
		public CalendarListEntry Entry { get; set; } = new CalendarListEntry() { DefaultReminders = new List<EventReminder>() };

		public string NewETag() {
			return "\"" + (++lastTag) + "\"";
		}
		public Event Find(string eventId) {
			Event ev = Events.Find(x => x.Id == eventId);
			if(ev == null)
				throw Error(HttpStatusCode.NotFound, "Not Found: " + eventId);
			return ev;
		}
		public static GoogleApiException Error(HttpStatusCode code, string message) {
			return new GoogleApiException("calendar", message) { HttpStatusCode = code };
		}
	}

	public abstract class CalendarRequest<TResponse> {
		protected CalendarRequest(CalendarService service, string calendarId) {
			Service = service;
			CalendarId = calendarId;
		}

		protected CalendarService Service { get; }
		protected string CalendarId { get; }

		public TResponse Execute() {
			return Service.Call(CalendarId, Run);
		}
		public Task<TResponse> ExecuteAsync() {
			return Task.Run(Execute);
		}
		private protected abstract TResponse Run(CalendarStore store);
	}

	public class EventsResource {
		readonly CalendarService service;

		internal EventsResource(CalendarService service) {
			this.service = service;
		}

		public ListRequest List(string calendarId) {
			return new ListRequest(service, calendarId);
		}
		public GetRequest Get(string calendarId, string eventId) {
			return new GetRequest(service, calendarId, eventId);
		}
		public InsertRequest Insert(Event body, string calendarId) {
			return new InsertRequest(service, calendarId, body);
		}
		public UpdateRequest Update(Event body, string calendarId, string eventId) {
			return new UpdateRequest(service, calendarId, body, eventId);
		}
		public DeleteRequest Delete(string calendarId, string eventId) {
			return new DeleteRequest(service, calendarId, eventId);
		}

		/// <summary>
		/// Pages of at most 250 events. Without ShowDeleted, cancelled events are left out, except
		/// the cancelled instances of a series. Series are not expanded into their instances.
		/// </summary>
		public class ListRequest : CalendarRequest<Events> {
			const int PageSize = 250;

			internal ListRequest(CalendarService service, string calendarId) : base(service, calendarId) { }

			public string PageToken { get; set; }
			public bool? ShowDeleted { get; set; }

			private protected override Events Run(CalendarStore store) {
				List<Event> shown = store.Events.Where(x => ShowDeleted == true || x.Status != "cancelled" || x.RecurringEventId != null).ToList();
				int first = PageToken == null ? 0 : int.Parse(PageToken);
				return new Events() {
					Items = shown.Skip(first).Take(PageSize).Select(CalendarService.Copy).ToList(),
					NextPageToken = first + PageSize < shown.Count ? (first + PageSize).ToString() : null
				};
			}
		}

		public class GetRequest : CalendarRequest<Event> {
			readonly string eventId;

			internal GetRequest(CalendarService service, string calendarId, string eventId) : base(service, calendarId) {
				this.eventId = eventId;
			}

			private protected override Event Run(CalendarStore store) {
				return CalendarService.Copy(store.Find(eventId));
			}
		}

		/// <summary>
		/// An event with RecurringEventId and OriginalStartTime is an instance of that series, and
		/// its id is the series id, '_' and the original start in UTC (a date for all-day events).
		/// </summary>
		public class InsertRequest : CalendarRequest<Event> {
			readonly Event body;

			internal InsertRequest(CalendarService service, string calendarId, Event body) : base(service, calendarId) {
				this.body = body;
			}

			private protected override Event Run(CalendarStore store) {
				Event ev = CalendarService.Copy(body);
				ev.Id = ev.RecurringEventId != null && ev.OriginalStartTime != null
					? ev.RecurringEventId + "_" + (ev.OriginalStartTime.Date != null
						? ev.OriginalStartTime.Date.Replace("-", "")
						: ev.OriginalStartTime.DateTime.Value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'"))
					: Guid.NewGuid().ToString("N");
				ev.ETag = store.NewETag();
				ev.Status = ev.Status ?? "confirmed";
				store.Events.RemoveAll(x => x.Id == ev.Id);
				store.Events.Add(ev);
				return CalendarService.Copy(ev);
			}
		}

		/// <summary>
		/// If-Match (ETagAction IfMatch, or Default for a body that carries an ETag) refuses a stale
		/// ETag with 412 and changes nothing. Updating a series gives its instances new ETags too, and
		/// cancelling it cancels them.
		/// </summary>
		public class UpdateRequest : CalendarRequest<Event> {
			readonly Event body;
			readonly string eventId;

			internal UpdateRequest(CalendarService service, string calendarId, Event body, string eventId) : base(service, calendarId) {
				this.body = body;
				this.eventId = eventId;
			}

			public ETagAction ETagAction { get; set; }

			private protected override Event Run(CalendarStore store) {
				Event stored = store.Find(eventId);
				if(body.ETag != null && (ETagAction == ETagAction.Default || ETagAction == ETagAction.IfMatch) && body.ETag != stored.ETag)
					throw CalendarStore.Error(HttpStatusCode.PreconditionFailed, "Precondition Failed: " + eventId);
				Event ev = CalendarService.Copy(body);
				ev.Id = eventId;
				ev.ETag = store.NewETag();
				ev.Status = ev.Status ?? "confirmed";
				store.Events[store.Events.IndexOf(stored)] = ev;
				if(ev.Recurrence != null || ev.Status == "cancelled") {
					foreach(Event instance in store.Events.Where(x => x.RecurringEventId == eventId)) {
						instance.ETag = store.NewETag();
						instance.Status = ev.Status == "cancelled" ? ev.Status : instance.Status;
					}
				}
				return CalendarService.Copy(ev);
			}
		}

		public class DeleteRequest : CalendarRequest<string> {
			readonly string eventId;

			internal DeleteRequest(CalendarService service, string calendarId, string eventId) : base(service, calendarId) {
				this.eventId = eventId;
			}

			private protected override string Run(CalendarStore store) {
				store.Events.Remove(store.Find(eventId));
				store.Events.RemoveAll(x => x.RecurringEventId == eventId);
				return string.Empty;
			}
		}
	}

	public class CalendarListResource {
		readonly CalendarService service;

		internal CalendarListResource(CalendarService service) {
			this.service = service;
		}

		public GetRequest Get(string calendarId) {
			return new GetRequest(service, calendarId);
		}
		public UpdateRequest Update(CalendarListEntry body, string calendarId) {
			return new UpdateRequest(service, calendarId, body);
		}

		public class GetRequest : CalendarRequest<CalendarListEntry> {
			internal GetRequest(CalendarService service, string calendarId) : base(service, calendarId) { }

			private protected override CalendarListEntry Run(CalendarStore store) {
				return CalendarService.Copy(store.Entry);
			}
		}

		/// <summary>
		/// Sets the calendar's entry, its default reminders among them.
		/// </summary>
		public class UpdateRequest : CalendarRequest<CalendarListEntry> {
			readonly CalendarListEntry body;

			internal UpdateRequest(CalendarService service, string calendarId, CalendarListEntry body) : base(service, calendarId) {
				this.body = body;
			}

			private protected override CalendarListEntry Run(CalendarStore store) {
				store.Entry = CalendarService.Copy(body);
				return CalendarService.Copy(store.Entry);
			}
		}
	}
}
