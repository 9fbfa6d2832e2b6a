/*
 * Reports the running version and its info, taken from Constants, plus any available version, its
 * release notes and an update flag.
 */
namespace RalviVan.Wrapper.JsonClassSupport
{
    public class SoftwareUpdate
    {
        public string CurrentVersion { get; set; } = Constants.CurrentVersion;
        public string CurrentVersionInfo { get; set; } = Constants.CurrentVersionInfo;
        public string AvailableVersion { get; set; }
        public string AvailableVersionReleaseNotes { get; set; }
        public bool IsAvailableUpdate { get; set; }
    }
}
