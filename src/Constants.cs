using System;
using System.IO;

namespace RalviVan.Wrapper
{
    /// <summary>
    /// The database lies in the working folder, the downloaded setup in the temp folder. The appcast
    /// URL is read from the environment variable WRAPPER_APPCAST_URL, else appcast.xml in the working folder.
    /// </summary>
    public static class Constants
    {
        public const string CurrentVersion = "1.0.0.0";
        public const string CurrentVersionInfo = "Wrapper 1.0.0.0";

        public static readonly string SQLitePath = Path.Combine(Directory.GetCurrentDirectory(), "Database");
        public static readonly string SQLiteFullPath = Path.Combine(SQLitePath, "database.sqlite");

        public static string SoftwareUpdate_AppCastURL => Environment.GetEnvironmentVariable("WRAPPER_APPCAST_URL") ?? "appcast.xml";
        public static readonly string SoftwareUpdateSetupTempFolder = Path.Combine(Path.GetTempPath(), "WrapperSetup");
        public const string SoftwareUpdateAvailableVersionUpdateDbKey = "softwareUpdateAvailableVersion";
        public const string SoftwareUpdateLastCheckUpdateDbKey = "softwareUpdateLastCheck";
    }
}
