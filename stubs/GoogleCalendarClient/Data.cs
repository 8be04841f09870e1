// Stand-in for the data classes of the Google Calendar API v3 client (not served here): plain
// data, with only the members that the sync component uses.
using System;
using System.Collections.Generic;

namespace Google.Apis.Calendar.v3.Data {
	public class Event {
		public string Id { get; set; }
		public string ETag { get; set; }
		public string Status { get; set; }
		public string Summary { get; set; }
		public string Description { get; set; }
		public string Location { get; set; }
		public EventDateTime Start { get; set; }
		public EventDateTime End { get; set; }
		public EventDateTime OriginalStartTime { get; set; }
		public IList<string> Recurrence { get; set; }
		public string RecurringEventId { get; set; }
		public RemindersData Reminders { get; set; }
		public ExtendedPropertiesData ExtendedProperties { get; set; }

		public class RemindersData {
			public bool? UseDefault { get; set; }
			public IList<EventReminder> Overrides { get; set; }
		}
		public class ExtendedPropertiesData {
			public IDictionary<string, string> Private__ { get; set; }
		}
	}
	public class EventDateTime {
		/// <summary>A date as "yyyy-MM-dd", for all-day events.</summary>
		public string Date { get; set; }
		public DateTime? DateTime { get; set; }
		/// <summary>An IANA time zone name.</summary>
		public string TimeZone { get; set; }
	}
	public class EventReminder {
		public int? Minutes { get; set; }
		public string Method { get; set; }
	}
	public class Events {
		public IList<Event> Items { get; set; }
		public string NextPageToken { get; set; }
	}
	public class CalendarListEntry {
		public IList<EventReminder> DefaultReminders { get; set; }
	}
}
