namespace Downloader.StatisticsMessaging {
	/// <summary>
	/// A statistics sender as ActionStatus drives it: started once, fed messages, stopped at exit.
	/// </summary>
	public interface IStatisticsMessagingQueue {
		void Start();

		void Stop();

		void Send(IStatisticsMessage message);

		bool IsEmpty { get; }
	}
}
