// Stand-in for the scheduler core's time zone helpers (the library is not served here). The
// runtime's TimeZoneInfo does the conversions.
using System;

namespace DevExpress.XtraScheduler.Native {
	public interface IInternalAppointment {
		/// <summary>Changes Type without other effects.</summary>
		void SetTypeCore(AppointmentType type);
	}

	/// <summary>
	/// Converts times between a named zone and the operation zone, the machine's by default.
	/// </summary>
	public class TimeZoneEngine {
		public static TimeZoneInfo Local { get { return TimeZoneInfo.Local; } }

		public TimeZoneInfo OperationTimeZone { get; set; } = TimeZoneInfo.Local;

		public DateTime ToOperationTime(DateTime dateTime, string timeZoneId) {
			return Convert(dateTime, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId), OperationTimeZone);
		}
		public DateTime FromOperationTime(DateTime dateTime, string timeZoneId) {
			return Convert(dateTime, OperationTimeZone, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
		}
		public DateTime ToOperationTimeFromUtc(DateTime dateTime) {
			return Convert(dateTime, TimeZoneInfo.Utc, OperationTimeZone);
		}
		public DateTime ToUtcTime(DateTime dateTime, string timeZoneId) {
			return Convert(dateTime, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId), TimeZoneInfo.Utc);
		}

		static DateTime Convert(DateTime dateTime, TimeZoneInfo source, TimeZoneInfo destination) {
			DateTime result = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), source, destination);
			return DateTime.SpecifyKind(result, DateTimeKind.Unspecified);
		}
	}

	/// <summary>
	/// Appointment.TimeZoneId holds Windows zone ids where the runtime knows one, else the IANA id.
	/// </summary>
	public static class IANAToTimeZoneIdConverter {
		public static string GetTimeZone(string ianaId) {
			return TimeZoneInfo.TryConvertIanaIdToWindowsId(ianaId, out string id) ? id : ianaId;
		}
		public static string ConvertToIANATimeZone(string timeZoneId) {
			return TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZoneId, out string ianaId) ? ianaId : timeZoneId;
		}
	}

	public static class DateTimeHelper {
		public static DateTime Now { get { return DateTime.Now; } }
	}
}
