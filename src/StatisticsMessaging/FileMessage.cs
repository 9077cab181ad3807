namespace Downloader.StatisticsMessaging {
	/// <summary>
	/// A setup log to upload; the server keys it by Hwid and InstallId.
	/// </summary>
	public class FileMessage : IStatisticsMessage {
		public enum UploadFileType {
			MsiLog,
			DotnetInstallationLogFile
		}

		public string FilePath { get; }
		public UploadFileType FileType { get; }
		public string Hwid { get; }
		public string InstallId { get; }

		public FileMessage(string filePath, UploadFileType fileType, string hwid, string installId) {
			this.FilePath = filePath;
			this.FileType = fileType;
			this.Hwid = hwid;
			this.InstallId = installId;
		}
	}
}
