/*
 * Tracks an update download's state, progress and error message.
 */
namespace RalviVan.Wrapper.JsonClassSupport
{
    public class SoftwareUpdateDownloadStatus
    {
        public bool IsDownloading { get; set; }
        public bool IsDownloaded { get; set; }
        public double Progress { get; set; }
        /// <summary>
        /// Starts empty, not null, until an error is set.
        /// </summary>
        public string Error { get; set; } = string.Empty;
    }
}
