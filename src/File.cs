namespace Downloader
{
    internal class File
    {
        /// <summary>
        /// Gets or sets the file URL.
        /// </summary>
        public string UrlPath { get; set; }
        /// <summary>
        /// Gets or sets the local file path.
        /// </summary>
        public string LocalPath { get; set; }
        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Gets or sets the progress percentage while downloading file.
        /// </summary>
        public int ProgressPercentage { get; set; }
        /// <summary>
        /// Gets or sets the the number of bytes downloaded.
        /// </summary>
        public long BytesReceived { get; set; }
        /// <summary>
        /// Gets or sets true if downloading of the file is complete, otherwise false.
        /// </summary>
        public bool IsComplete { get; set; }
        /// <summary>
        /// Gets or sets true if downloading of the file should be resume with resumed, otherwise false.
        /// </summary>
        public bool Resume { get; set; }
        /// <summary>
        /// Gets or sets the count of the retries.
        /// </summary>
        public int RetryCount { get; set; }
    }
}
