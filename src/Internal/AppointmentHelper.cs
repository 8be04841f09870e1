/*
 * Extension methods that keep a Google event id and ETag in an appointment's custom fields, under
 * the field names supplied by IStorageOptions.
 */
using System;

namespace DevExpress.XtraScheduler.GoogleCalendar.Internal {
	internal static class AppointmentHelper {
		/// <summary>
		/// The as cast yields null when the stored value is not a string.
		/// </summary>
		public static string GetSyncId(this Appointment apt, IStorageOptions optionsContext) {
			return apt.CustomFields[optionsContext.CustomFieldIdPropertyName] as string;
		}
		public static string GetSyncTag(this Appointment apt, IStorageOptions optionsContext) {
			return apt.CustomFields[optionsContext.CustomFieldETagPropertyName] as string;
		}
		/// <summary>
		/// Writes through the same key that GetSyncId reads, so the two names must come from the
		/// same options object.
		/// </summary>
		public static void SetSyncId(this Appointment apt, IStorageOptions optionsContext, String propValue) {
			apt.CustomFields[optionsContext.CustomFieldIdPropertyName] = propValue;
		}
		public static void SetSyncTag(this Appointment apt, IStorageOptions optionsContext, String propValue) {
			apt.CustomFields[optionsContext.CustomFieldETagPropertyName] = propValue;
		}
	}
}
