namespace DevExpress.XtraScheduler.GoogleCalendar.ToolboxIcons {
	/// <summary>
	/// Empty marker type; it has no members and is not referenced from the code here.
	/// </summary>
	internal class ToolboxIconsRootNS {
	}
}
