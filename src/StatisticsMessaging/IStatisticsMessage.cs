namespace Downloader.StatisticsMessaging {
	/// <summary>
	/// Marker for the messages a statistics queue holds.
	/// </summary>
	public interface IStatisticsMessage {
	}
}
