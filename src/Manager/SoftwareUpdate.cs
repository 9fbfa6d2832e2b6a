/*
 * Checks a remote RSS appcast for a newer release, records the detected version in a local
 * settings table, and downloads and launches the setup file over FTP. One shared instance keeps
 * the download URL and size that CheckUpdate reads from the appcast, and DownloadAsync reuses
 * them. If the URL is still empty when a download starts, DownloadAsync runs the check first.
 * DownloadAndOpenSetup stores the caller's payload and starts DownloadAsync on a new thread, which
 * reports progress through the payload's Emit method. AbortDownload raises a flag that the read
 * loop checks between chunks, and IsAvailableNewVersion answers from the stored version without
 * network access.
 */
using RalviVan.Wrapper.JsonClassSupport;
using RalviVan.Wrapper.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace RalviVan.Wrapper.Manager
{
    public class SoftwareUpdate
    {
        /// <summary>
        /// Created on the first GetInstance call and returned on every later call.
        /// </summary>
        private static SoftwareUpdate instance;

        /// <summary>
        /// Set by either CheckUpdate overload from the first enclosure's url and length attributes.
        /// DownloadAsync uses the URL as the FTP source and uses the size as the denominator of the
        /// progress percentage.
        /// </summary>
        private string downloadNewVersionURL;
        private int downloadNewVersionSize;
        /// <summary>
        /// Cleared by DownloadAndOpenSetup before each download and set by AbortDownload. The
        /// background thread reads it before every chunk.
        /// </summary>
        private bool ToAbortDownload;

        /// <summary>
        /// Resolved at runtime, so any object with a matching Emit method works. Null means no
        /// listener, and progress is not emitted.
        /// </summary>
        private dynamic PayloadDownloadProgress;
        private SoftwareUpdate() { }

        public static SoftwareUpdate GetInstance()
        {
            if (instance == null)
            {
                instance = new SoftwareUpdate();
            }
            return instance;
        }

        /// <summary>
        /// Silent variant used by DownloadAsync when no URL is known. Any failure, such as network
        /// errors, a missing node or a non-numeric length, is swallowed and leaves the fields as
        /// they were.
        /// </summary>
        public void CheckUpdate()
        {
            var data = new JsonClassSupport.SoftwareUpdate();

            try
            {
                XmlDocument appCast = new XmlDocument();
                appCast.Load(Constants.SoftwareUpdate_AppCastURL);

                // Only the first item of the channel is read. A missing node yields null, and the
                // resulting NullReferenceException ends in the catch.
                var XmlNode_Item_RSS_Enclosure_Attributes = appCast.SelectSingleNode("/rss").SelectSingleNode("channel").SelectSingleNode("item").SelectSingleNode("enclosure").Attributes;

                data.AvailableVersion = XmlNode_Item_RSS_Enclosure_Attributes.GetNamedItem("sparkle:version").Value;
                downloadNewVersionURL = XmlNode_Item_RSS_Enclosure_Attributes.GetNamedItem("url").Value;
                downloadNewVersionSize = int.Parse(XmlNode_Item_RSS_Enclosure_Attributes.GetNamedItem("length").Value);
                UpdateDatabaseSettings(data.AvailableVersion);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reporting variant: serializes the version data into result and adds release notes only
        /// when the appcast version is newer than the running one.
        /// </summary>
        public void CheckUpdate(ref QueryCallback result)
        {
            var data = new JsonClassSupport.SoftwareUpdate();

            try
            {
                XmlDocument appCast = new XmlDocument();
                appCast.Load(Constants.SoftwareUpdate_AppCastURL);

                var XmlNode_Item = appCast.SelectSingleNode("/rss").SelectSingleNode("channel").SelectSingleNode("item");
                var XmlNode_Item_RSS_Enclosure_Attributes = XmlNode_Item.SelectSingleNode("enclosure").Attributes;

                data.AvailableVersion = XmlNode_Item_RSS_Enclosure_Attributes.GetNamedItem("sparkle:version").Value;
                downloadNewVersionURL = XmlNode_Item_RSS_Enclosure_Attributes.GetNamedItem("url").Value;
                downloadNewVersionSize = int.Parse(XmlNode_Item_RSS_Enclosure_Attributes.GetNamedItem("length").Value);


                // The assignment inside the condition stores the comparison result and branches on
                // it in one step.
                if (data.IsAvailableUpdate = IsToUpdate(data.AvailableVersion))
                {
                    // Walks the item's child nodes and treats the inner XML of each
                    // sparkle:releaseNotesLink as a URL. If several are present, the last one
                    // wins.
                    foreach (XmlNode xn in XmlNode_Item)
                    {
                        if (xn.Name == "sparkle:releaseNotesLink")
                        {
                            data.AvailableVersionReleaseNotes = GetReleaseNotes(xn.InnerXml);
                        }
                    }
                }


                result.Success = JsonConvert.SerializeObject(data);
                // If this database write throws, the catch calls SetError even though Success was
                // already assigned.
                UpdateDatabaseSettings(data.AvailableVersion);
            }
            catch (Exception)
            {
                result.SetError(QueryCallback.CodeEnum.Error, "Unable to check the software update. Please try again later.");
            }


        }

        /// <summary>
        /// Packs up to four dot-separated parts into one number weighted 10^9, 10^6, 10^3 and 1.
        /// For example, "1.2.10" becomes 1,002,010,000 and current "1.2.3" becomes 1,002,003,000,
        /// so the result is true. "1.2" equals "1.2.0". A fifth part throws
        /// ArgumentOutOfRangeException on exponents, and a non-numeric part throws FormatException.
        /// </summary>
        private bool IsToUpdate(string newVersionNumber)
        {
            // Repeated multiplication. idx is at most 9, and 10^9 still fits in int.
            int powerOfTen(int idx)
            {
                int nbr = 1;
                for (int jdx = 0; jdx < idx; jdx++)
                {
                    nbr *= 10;
                }
                return nbr;
            }

            List<int> exponents = new List<int> { 9, 6, 3, 0 };
            List<string> newVersionNumbers = newVersionNumber.Split('.').ToList();
            List<string> currentVersionNumbers = Constants.CurrentVersion.Split('.').ToList();

            long m = 0;
            long n = 0;

            for (int i = 0; i < newVersionNumbers.Count; i++)
            {
                n += long.Parse(newVersionNumbers[i]) * powerOfTen(exponents[i]);
            }

            for (int i = 0; i < currentVersionNumbers.Count; i++)
            {
                m += long.Parse(currentVersionNumbers[i]) * powerOfTen(exponents[i]);
            }

            return m < n;
        }

        /// <summary>
        /// Downloads the URL with fixed credentials and decodes it as UTF-8. A WebException gives
        /// an empty string, and other exceptions reach CheckUpdate's catch.
        /// </summary>
        private string GetReleaseNotes(string url)
        {
            string retVal = "";
            using WebClient client = new WebClient();
            client.Credentials = new NetworkCredential("<FTP_USER>", "<FTP_PASSWORD>");

            try
            {
                byte[] data = client.DownloadData(url);
                retVal = Encoding.UTF8.GetString(data);
            }
            catch (WebException)
            {
                retVal = "";
            }
            return retVal;
        }

        /// <summary>
        /// No network or database call is made. The JSON is whatever a new
        /// JsonClassSupport.SoftwareUpdate serializes to.
        /// </summary>
        public void GetCurrentVersionInfo(ref QueryCallback result)
        {
            var data = new JsonClassSupport.SoftwareUpdate();
            try
            {
                result.Success = JsonConvert.SerializeObject(data);
            }
            catch (Exception)
            {
                result.SetError(QueryCallback.CodeEnum.Error, "Unable to read current version datas.");
            }
        }

        /// <summary>
        /// Returns at once with IsDownloading true and Progress 0. The real outcome arrives later
        /// through the payload's Emit calls, not through result.
        /// </summary>
        public void DownloadAndOpenSetup(ref QueryCallback result, ref object payload)
        {
            var data = new SoftwareUpdateDownloadStatus();

            // Reset before the thread starts so that an earlier abort does not stop the new
            // download.
            ToAbortDownload = false;

            // Must be assigned before Start, because the thread reads this field.
            PayloadDownloadProgress = payload;

            new Thread(DownloadAsync).Start();

            try
            {
                if (!Directory.Exists(Constants.SoftwareUpdateSetupTempFolder))
                {
                    Directory.CreateDirectory(Constants.SoftwareUpdateSetupTempFolder);
                }

                data.IsDownloading = true;
                data.Progress = 0;
                result.Success = JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                data.IsDownloading = false;
                data.Error = ex.Message ?? "";
                result.SetError(QueryCallback.CodeEnum.Error,JsonConvert.SerializeObject(data));
            }
        }


        //https://stackoverflow.com/questions/6129921/download-a-file-from-an-ftp-server-in-c-sharp
        //https://stackoverflow.com/questions/857955/dynamic-keyword-vs-object-cast
        private void DownloadAsync()
        {
            // A private result object, reused for every progress message emitted from this thread.
            QueryCallback result = new QueryCallback();
            SoftwareUpdateDownloadStatus data = new SoftwareUpdateDownloadStatus();
            data.IsDownloaded = false;
            data.IsDownloading = true;

            try
            {
                if (!Directory.Exists(Constants.SoftwareUpdateSetupTempFolder))
                {
                    Directory.CreateDirectory(Constants.SoftwareUpdateSetupTempFolder);
                }

                int partDownloaded = 0;
                double currentProgress = 0;

                // An empty URL means no check has succeeded yet. If the silent check also fails,
                // WebRequest.Create throws and the outer catch reports the error.
                if (string.IsNullOrEmpty(downloadNewVersionURL))
                {
                    CheckUpdate();
                }

                FtpWebRequest requestFileDownload = (FtpWebRequest)WebRequest.Create(downloadNewVersionURL);
                requestFileDownload.Credentials = new NetworkCredential("<FTP_USER>", "<FTP_PASSWORD>");
                requestFileDownload.Method = WebRequestMethods.Ftp.DownloadFile;

                // The file name is the last '/' segment of the URL, so ".../setup.exe" is saved as
                // setup.exe in the temp folder.
                string downloadedFilePath = Path.Combine(Constants.SoftwareUpdateSetupTempFolder, downloadNewVersionURL.Split('/').ToList().LastOrDefault());

                bool AvailableTmpFolderCreationFound = false;

                try
                {
                    if (File.Exists(downloadedFilePath))
                    {
                        File.Delete(downloadedFilePath);
                    }
                }
                catch (Exception)
                {
                    // A delete failure, for example a file still held open, switches to the
                    // numbered subfolder search below.
                    AvailableTmpFolderCreationFound = true;
                }

                if (AvailableTmpFolderCreationFound)
                {
                    int indexFolder = 0;
                    // Tries tmp0, tmp1 and so on. It stops at the first subfolder where the file
                    // is absent or could be deleted, and creates that subfolder if needed.
                    while (AvailableTmpFolderCreationFound)
                    {
                        downloadedFilePath = Path.Combine(Constants.SoftwareUpdateSetupTempFolder, "tmp" + indexFolder, downloadNewVersionURL.Split('/').ToList().LastOrDefault());
  
                        if (File.Exists(downloadedFilePath))
                        {
                            try
                            {
                                File.Delete(downloadedFilePath);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        if (!File.Exists(downloadedFilePath))
                        {
                            AvailableTmpFolderCreationFound = false;
                            if (!Directory.Exists(Path.Combine(Constants.SoftwareUpdateSetupTempFolder, "tmp" + indexFolder)))
                            {
                                Directory.CreateDirectory(Path.Combine(Constants.SoftwareUpdateSetupTempFolder, "tmp" + indexFolder));
                            }
                        }

                        indexFolder++;
                    }
                }


                using (Stream ftpStream = requestFileDownload.GetResponse().GetResponseStream())
                using (Stream fileStream = File.Create(downloadedFilePath))
                {
                    byte[] buffer = new byte[10240];
                    int read;
                    // The abort flag is checked before each read, so an abort stops the copy
                    // before the next read.
                    while (!ToAbortDownload && (read = ftpStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        partDownloaded += read;
                        fileStream.Write(buffer, 0, read);

                        // For example, 512,000 of 2,048,000 bytes gives 25.
                        data.Progress = Math.Round((double)partDownloaded / downloadNewVersionSize * 100, 0);

                        // A local snapshot, so AbortDownload nulling the field cannot change it
                        // between the null check and the Emit.
                        dynamic progress = PayloadDownloadProgress;
                        // Emits only after a rise of at least 5 points since the last emit. For
                        // example, 0 to 4 stays silent and 5 emits.
                        if (progress != null && currentProgress != data.Progress && data.Progress >= currentProgress + 5)
                        {
                            result.Success = JsonConvert.SerializeObject(data);
                            progress.Emit(result);
                            currentProgress = data.Progress;
                            Console.WriteLine(string.Format("Downloading setup: {0}%", data.Progress));
                        }

                    }
                }

                if (!ToAbortDownload)
                {
                    data.IsDownloaded = true;
                    data.IsDownloading = false;
                    data.Progress = 100;
                    result.Success = JsonConvert.SerializeObject(data);
                    // Shell execution opens the file through its file association, which launches
                    // the setup.
                    Process.Start(new ProcessStartInfo(downloadedFilePath) { UseShellExecute = true });

                    PayloadDownloadProgress.Emit(result);

                } else if (File.Exists(downloadedFilePath))
                {
                    // An aborted download leaves a partial file, which is removed here.
                    File.Delete(downloadedFilePath);
                }
            }
            catch (Exception ex)
            {
                // The error path emits a serialized string, while the progress path emits a
                // QueryCallback.
                data.IsDownloading = false;
                data.Error = ex.Message ?? "";
                if (PayloadDownloadProgress != null)
                {
                    PayloadDownloadProgress.Emit(JsonConvert.SerializeObject(data));
                }
            }
        }

        /// <summary>
        /// The payload is cleared first so that no further progress is emitted. The flag then ends
        /// the read loop and skips the launch.
        /// </summary>
        internal void AbortDownload()
        {
            PayloadDownloadProgress = null;
            ToAbortDownload = true;
        }

        /// <summary>
        /// Fetches the shared database instance on every access.
        /// </summary>
        private Database DbInstance
        {
            get { return Database.GetInstance(); }
        }

        public void IsAvailableNewVersion(ref QueryCallback result)
        {
            var data = new JsonClassSupport.SoftwareUpdate();

            try
            {
                string response = "";
                // Reads the version that UpdateDatabaseSettings last stored. If nothing is stored,
                // no update is reported.
                DbInstance.ExecuteSelectQuery(string.Format("SELECT value FROM settings where key = '{0}'", Constants.SoftwareUpdateAvailableVersionUpdateDbKey), ref response);
                if (string.IsNullOrWhiteSpace(response))
                {
                    data.IsAvailableUpdate = false;
                } else
                {
                    var jResults = JObject.Parse(response);
                    // Takes the value of the first top-level property, then its first row, then
                    // that row's value column.
                    var jRows = jResults.First.First;
                    var jRow = jRows.First; 
                    string detectedVersion = jRow["value"].ToString();
                    data.IsAvailableUpdate = IsToUpdate(detectedVersion);
                }

                result.Success = JsonConvert.SerializeObject(data);
            }
            catch (Exception)
            {
                result.SetError(QueryCallback.CodeEnum.Error, "Unable to read update version data.");
            }
        }


        /// <summary>
        /// Writes two settings in one batch with REPLACE INTO. The version is quoted with single
        /// quotes doubled, and the check time is written unquoted as the number returned by
        /// DateTime.ToFileTime.
        /// </summary>
        private void UpdateDatabaseSettings(string detectedVersion)
        {
            DbInstance.ExecuteQuery(string.Format(@"REPLACE INTO settings([key], value) VALUES ('{0}', '{1}');", Constants.SoftwareUpdateAvailableVersionUpdateDbKey, (detectedVersion ?? "").Replace("'", "''"))
                + string.Format(@"REPLACE INTO settings([key], value) VALUES ('{0}', {1});", Constants.SoftwareUpdateLastCheckUpdateDbKey, DateTime.Now.ToFileTime())
                );
        }


    }
}
