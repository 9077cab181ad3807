using Newtonsoft.Json;

namespace Downloader
{
    /// <summary>
    /// The game description read from GameUrl's JSON.
    /// </summary>
    public class ApplicationData
    {
        [JsonProperty("apkPackageName")]
        public string ApkPackageName { get; set; }

        [JsonProperty("referrerUrl")]
        public string ReferrerUrl { get; set; }
    }
}
