/*
 * The settings the sync code reads from its host: the custom field names for the event id and
 * ETag, the time zone engine, custom field mappings and reminder options.
 */
using System;
using System.Collections.Generic;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	using DevExpress.XtraScheduler.Native;

	interface IStorageOptions {
		/// <summary>
		/// AppointmentHelper uses this name and CustomFieldETagPropertyName as keys into
		/// appointment custom fields.
		/// </summary>
		String CustomFieldIdPropertyName { get; }
		String CustomFieldETagPropertyName { get; }
		TimeZoneEngine TimeZoneEngine { get; }
		AppointmentCustomFieldMappingCollection CustomFieldMapping { get; }
		bool SkipOverdueReminders { get; }
		List<System.TimeSpan> DefaultTimeBeforeStart { get; }
	}
}
