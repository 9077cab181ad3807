using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using log4net;
using System.Reflection;

namespace Downloader
{
    internal class AsyncDownloader
    {
        #region Fields
        /// <summary>
        /// Instance of log.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stopwatch
        /// </summary>
        Stopwatch sw;
        #endregion


        #region Constructor
        public AsyncDownloader()
        {
            Files = new List<File>();
        }
        public AsyncDownloader(List<string> filesUrl)
        {
            Files = new List<File>();
            LocalDirectory = Directory.GetCurrentDirectory();
            foreach (var f in filesUrl)
            {
                var file = new File();
                file.UrlPath = f;
                file.FileName = new Uri(f).Segments.Last();
                file.LocalPath = Path.Combine(LocalDirectory, file.FileName);
                Files.Add(file);
            }
        }
        public void AddFile(string fileUrl)
        {
            var uri = new Uri(fileUrl);
            var file = new File();
            file.UrlPath = fileUrl;
            file.FileName = uri.Segments[uri.Segments.Length - 1];
            file.LocalPath = Path.Combine(LocalDirectory, file.FileName);
            Files.Add(file);
        }

        public void AddFile(string fileUrl, string fileName)
        {
            var file = new File();
            file.UrlPath = fileUrl;
            file.FileName = fileName;
            file.LocalPath = Path.Combine(LocalDirectory, file.FileName);
            Files.Add(file);
        }

        public void AddFile(string fileUrl, bool resume)
        {
            var uri = new Uri(fileUrl);
            var file = new File();
            file.UrlPath = fileUrl;
            file.FileName = uri.Segments[uri.Segments.Length - 1];
            file.LocalPath = Path.Combine(LocalDirectory, file.FileName);
            file.Resume = resume;
            Files.Add(file);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Get files
        /// </summary>
        public List<File> Files { get; set; }
        /// <summary>
        /// Get or sets the total bytes from downloading files.
        /// </summary>
        public long TotalBytes { get; set; }
        /// <summary>
        /// Get or sets local directory.
        /// </summary>
        public string LocalDirectory { get; set; }
        /// <summary>
        /// Get or sets the retry count during downloading of the files.
        /// </summary>

        private int RetryCount { get; set; }
        /// <summary>
        /// Get or sets the max retry counts during downloading of the files.
        /// </summary>
        public int MaxRetryCount { get; set; } = 10;
        /// <summary>
        /// Get or sets timeout in seconds.
        /// </summary>
        public int Timeout { get; set; } = 5;
        /// <summary>
        /// Get the percentage of downloaded files
        /// </summary>
        public int ProgressPercentage
        {
            get
            {
                if (Files.Count > 0 && TotalBytes > 0)
                {
                    long sumBytesReceived = 0;
                    foreach (File f in Files)
                    {
                        sumBytesReceived += f.BytesReceived;
                    }
                    return (int)((double)sumBytesReceived / TotalBytes * 100);
                }
                return 0;
            }
        }
        /// <summary>
        /// Get the MBytes of downloaded files
        /// </summary>
        public double ProgressMBytes
        {
            get
            {
                if (Files.Count > 0)
                    return Math.Round((Convert.ToDouble(TotalBytesReceived) / 1024 / 1024), 2);
                return 0;
            }
        }
        /// <summary>
        /// Get the number of bytes of downloaded files
        /// </summary>
        public long TotalBytesReceived
        {
            get
            {
                long bytesReceived = 0;
                foreach (File f in Files)
                {
                    bytesReceived += f.BytesReceived;
                }
                return bytesReceived;
            }
        }
        /// <summary>
        /// Get the string of fownload speed (KB/S)
        /// </summary>
        public string AvgBandwidth
        {
            get { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N2} kb/s", (TotalBytesReceived / 1024d / sw.Elapsed.TotalSeconds)); }
        }
        /// <summary>
        /// Get the value of fownload speed (KB/S)
        /// </summary>
        public double Bandwidth
        {
            get { return (TotalBytesReceived / 1024d / sw.Elapsed.TotalSeconds); }
        }
        /// <summary>
        /// Get the value of remaining
        /// </summary>
        public TimeSpan TimeRemaining
        {
            get
            {
                return TimeSpan.FromSeconds((TotalBytes - TotalBytesReceived) / (TotalBytesReceived / sw.Elapsed.TotalSeconds));
            }
        }

        /// <summary>
        /// Get the string of remaining
        /// </summary>
        public string AvgTimeRemaining
        {
            get
            {
                TimeSpan ts = TimeRemaining;
                string avgTimeRemaining = string.Empty;
                if (ts.Hours >= 1)
                {
                    avgTimeRemaining += ts.Hours + " hr ";
                }


                avgTimeRemaining += string.Format("{0:00} min {1:00} s", ts.Minutes, ts.Seconds);

                return avgTimeRemaining;
            }
        }
        /// <summary>
        /// Gets true if all files downloaded successfully, otherwise false.
        /// </summary>
        public bool IsAllFilesComplete
        {
            get
            {
                return Files.All(file => file.IsComplete);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Get file size
        /// </summary>
        /// <param name="url">File URL</param>
        /// <returns>Returns the file size of url</returns>
        private long GetFileSize(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "HEAD";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                return resp.ContentLength;
            }
        }

        /// <summary>
        /// Adds a random q parameter, so no cache answers in place of the server.
        /// </summary>
        /// <param name="url">File URL, with or without a query string</param>
        /// <returns>Returns the URL with the q parameter</returns>
        private static string WithRandomQuery(string url)
        {
            return url + (url.Contains("?") ? "&q=" : "?q=") + new Random().Next().ToString();
        }

        #region Events
        /// <summary>
        /// Occurs when changed downloading of file.
        /// </summary>
        public event EventHandler DownloadingProgressChanged;
        /// <summary>
        /// Occurs when downloading of file finished/completed.
        /// </summary>
        public event EventHandler DownloadingFileCompleted;

        /// <summary>
        /// Raises the event downloading progress changed.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnDownloadingProgressChanged(EventArgs e)
        {
            DownloadingProgressChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the event downloading file completed.
        /// The event signal completion of each file

        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnDownloadingFileCompleted(File file, EventArgs e)
        {
            log.InfoFormat("File '{0}' downloading from '{1}' is completed.", file.LocalPath, file.UrlPath);
            DownloadingFileCompleted?.Invoke(file, e);
            if (IsAllFilesComplete)
            {
                sw.Stop();
            }
        }
        #endregion

        /// <summary>
        /// Start downloading files async.
        /// </summary>
        public void StartDownload()
        {
            log.Info("Start downloading.");
            bool isGetFileSize = false;
            var i = 0;
            sw = new Stopwatch();
            while (!isGetFileSize)
            {
                try
                {
                    for (; i < Files.Count; i++)
                    {
                        TotalBytes += GetFileSize(WithRandomQuery(Files[i].UrlPath));
                    }
                    isGetFileSize = true;
                }
                catch (Exception ex)
                {
                    log.Error("Exception during getting file size: " + Files[i].UrlPath, ex);
                    isGetFileSize = false;
                    sw.Stop();
                    ActionStatus.SendException(new Exception($"Exception during getting file size from '{Files[i].UrlPath}'. {ex}"));
                    System.Threading.Thread.Sleep(5000);
                }
            }
            sw.Start();
            foreach (var file in Files)
            {
                if (file.Resume)
                {
                    ResumeDownloadFile(file);
                }
                else
                {
                    DownloadFileAsync(file);
                }
            }
        }
        /// <summary>
        /// Start async downloading.
        /// </summary>
        /// <param name="file">File</param>
        private void DownloadFileAsync(File file)
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    wc.DownloadProgressChanged += WebClient_DownloadProgressChanged;

                    wc.Credentials = CredentialCache.DefaultNetworkCredentials;

                    log.InfoFormat("Start download file '{0}' from '{1}'.", file.LocalPath, file.UrlPath);

                    wc.DownloadFileAsync(new Uri(WithRandomQuery(file.UrlPath)), file.LocalPath, file);
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception during downloading file: " + file.UrlPath, ex);
                ActionStatus.SendException(ex);
            }
        }

        /// <summary>
        /// The event is trigered by the Change in the download progress
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// 

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {

            var file = e.UserState as File;

            if (file != null)
            {
                file.BytesReceived = e.BytesReceived;
                file.ProgressPercentage = e.ProgressPercentage;

                OnDownloadingProgressChanged(EventArgs.Empty);
            }
        }

        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var file = (File)e.UserState;

            if (e.Error != null)
            {
                while (MaxRetryCount >= file.RetryCount && !ResumeDownloadFile(file))
                {
                    file.RetryCount++;
                    log.InfoFormat("'{0}' file's retry count: {1}", file.UrlPath, file.RetryCount);
                    System.Threading.Thread.Sleep(GetBackoffTimeout(file.RetryCount));
                }
                if (!file.IsComplete)
                {
                    OnDownloadingFileCompleted(file, EventArgs.Empty);
                }
            }
            else
            {
                file.IsComplete = true;
                OnDownloadingFileCompleted(file, EventArgs.Empty);
            }
        }

        private TimeSpan GetBackoffTimeout(int retryCount)
        {
            return TimeSpan.FromSeconds(retryCount * Math.Pow(2, retryCount));
        }

        /// <summary>
        /// Start downloading file with resume.
        /// </summary>
        /// <param name="file">File to download</param>
        /// <returns>Returns true if downloading is complete, otherwise false.</returns>
        private bool ResumeDownloadFile(File file)
        {
            log.Info("Resume downloading of file: " + file.UrlPath);

            try
            {
                const int bufferSize = 1024 * 1024; // block size (bytes)
                long existLength = 0;
                long remoteFileLength = 0;
                string filePath = file.LocalPath;

                string directory = Path.GetDirectoryName(filePath);

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                //Check if the file exist in disk?
                if (System.IO.File.Exists(filePath))
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    existLength = fileInfo.Length;
                }
                remoteFileLength = GetFileSize(file.UrlPath);

                if (existLength == remoteFileLength)
                {
                    file.BytesReceived = existLength;
                    file.IsComplete = true;
                    OnDownloadingFileCompleted(file, EventArgs.Empty);
                    return true;
                }

                using (FileStream saveFileStream = new FileStream(filePath,
            existLength > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    //Create the request
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(WithRandomQuery(file.UrlPath));
                    request.AddRange(existLength);

                    file.BytesReceived = existLength;

                    //Connect to the destination files
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // A server that ignores the range sends the whole file, which replaces the partial one.
                        if (response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            saveFileStream.SetLength(0);
                            file.BytesReceived = 0;
                        }
                        saveFileStream.Seek(0, SeekOrigin.End);
                        using (Stream reader = response.GetResponseStream())
                        {
                            //Resume
                            int bytesSize;
                            byte[] downBuffer = new byte[bufferSize];

                            while ((bytesSize = reader.Read(downBuffer, 0, downBuffer.Length)) > 0)
                            {
                                saveFileStream.Write(downBuffer, 0, bytesSize);

                                file.BytesReceived += bytesSize;

                                OnDownloadingProgressChanged(EventArgs.Empty);
                            }
                        }
                    }
                }
                file.IsComplete = true;
                OnDownloadingFileCompleted(file, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Resume downloading file is failed: " + file.UrlPath, ex);
                ActionStatus.SendException(ex);
                return false;
            }
        }
        #endregion

    }
}
