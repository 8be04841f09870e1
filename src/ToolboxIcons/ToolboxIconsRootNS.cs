namespace DevExpress.XtraScheduler.GoogleCalendar.ToolboxIcons {
	/// <summary>
	/// Empty marker type that the ToolboxBitmap attribute of DXGoogleCalendarSync names.
	/// </summary>
	internal class ToolboxIconsRootNS {
	}
}
