/*
 * Checks the update actions against a local FTP server that UpdateServer runs and that all tests
 * of the class share as an xUnit class fixture. Each test writes an appcast naming a version and a
 * served setup, starts the program with that appcast's path, and asserts on its answers. The
 * answers cover version comparison and release notes, the stored result of the last check, the
 * progress lines of a download, and removal of the partial file after an abort. Signal freezes and
 * resumes the server so that the abort test can catch a download while it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalviVan.Wrapper.Tests
{
    /// <summary>
    /// The update server: Debian's pyftpdlib on a free port of 127.0.0.1, with the credentials that the code
    /// sends, serving a setup, a large sparse setup and the release notes. The appcast is a file beside them.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// A new temp folder for each fixture; Dispose deletes it together with its contents.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("updates").FullName;
        public readonly string AppCastPath;
        private readonly int port;
        private readonly Process server;

        public UpdateServer()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped at once so the FTP
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            AppCastPath = Path.Combine(Folder, "appcast.xml");
            // 2 << 20 gives 2 MiB of random bytes, so the byte comparison after the download shows
            // that the whole file arrived.
            File.WriteAllBytes(Path.Combine(Folder, "setup.exe"), RandomNumberGenerator.GetBytes(2 << 20));
            using (FileStream big = File.Create(Path.Combine(Folder, "big.exe")))
                big.SetLength(1 << 30);
            File.WriteAllText(Path.Combine(Folder, "notes.txt"), "Release notes of 2.0.0.0");
            server = Process.Start("/usr/bin/python3", new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-d", Folder, "-u", "<FTP_USER>", "-P", "<FTP_PASSWORD>" });
            // Tries to connect every 100 ms; the filter catches the first 100 failures, so the
            // 101st SocketException, after about 10 s, fails the fixture.
            for (int i = 0; ; i++)
            {
                try { using var client = new TcpClient("127.0.0.1", port); break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        // The appcast of a version whose setup is the served file
        public void WriteAppCast(string version, string setup = "setup.exe")
        {
            // The enclosure length is the file's real size, and both URLs point at this server's
            // port.
            File.WriteAllText(AppCastPath, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<rss version=""2.0"" xmlns:sparkle=""http://www.andymatuschak.org/xml-namespaces/sparkle"">
  <channel>
    <item>
      <sparkle:releaseNotesLink>ftp://127.0.0.1:{port}/notes.txt</sparkle:releaseNotesLink>
      <enclosure url=""ftp://127.0.0.1:{port}/{setup}"" sparkle:version=""{version}"" length=""{new FileInfo(Path.Combine(Folder, setup)).Length}"" />
    </item>
  </channel>
</rss>");
        }

        public void Signal(string signal)
        {
            // Sends STOP or CONT through kill, which freezes or resumes all transfers of the
            // server process.
            Process.Start("kill", new[] { "-" + signal, server.Id.ToString() }).WaitForExit();
        }

        public void Dispose()
        {
            // The server is stopped before its folder is deleted, so it holds no files there.
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class SoftwareUpdateTests : IClassFixture<UpdateServer>
    {
        private readonly UpdateServer server;

        /// <summary>
        /// xUnit passes the one shared UpdateServer to every test instance of the class.
        /// </summary>
        public SoftwareUpdateTests(UpdateServer server)
        {
            this.server = server;
        }

        private static JObject Success(JToken answer)
        {
            return JObject.Parse((string)answer["Success"]);
        }

        [Fact]
        public void CheckUpdateAnswersTheAppcastVersionAndReleaseNotes()
        {
            using var wrapper = new Wrapper(server.AppCastPath);
            // The appcast is written after the program starts, so it is the check itself that
            // reads the file.
            server.WriteAppCast("2.0.0.0");
            JObject newer = Success(wrapper.Ask("CheckUpdate"));
            Assert.Equal("2.0.0.0", (string)newer["AvailableVersion"]);
            Assert.True((bool)newer["IsAvailableUpdate"]);
            Assert.Equal("Release notes of 2.0.0.0", (string)newer["AvailableVersionReleaseNotes"]);

            // A version equal to the current one counts as no update, and the release notes are
            // then null.
            server.WriteAppCast("1.0.0.0");
            JObject same = Success(wrapper.Ask("CheckUpdate"));
            Assert.False((bool)same["IsAvailableUpdate"]);
            Assert.Null((string)same["AvailableVersionReleaseNotes"]);

            // Without an appcast, the error message starts with a fixed text.
            File.Delete(server.AppCastPath);
            Assert.StartsWith("Unable to check the software update.", (string)wrapper.Ask("CheckUpdate")["ErrorMessage"]);
        }

        [Fact]
        public void IsAvailableNewVersionAnswersFromTheStoredCheck()
        {
            using var wrapper = new Wrapper(server.AppCastPath);
            server.WriteAppCast("1.2.0.0");
            wrapper.Ask("CheckUpdate");
            Assert.True((bool)Success(wrapper.Ask("IsAvailableNewVersion"))["IsAvailableUpdate"]);
            server.WriteAppCast("0.9.0.0");
            wrapper.Ask("CheckUpdate");
            Assert.False((bool)Success(wrapper.Ask("IsAvailableNewVersion"))["IsAvailableUpdate"]);
        }

        [Fact]
        public void GetCurrentVersionInfoAnswersTheVersionOfThisBuild()
        {
            using var wrapper = new Wrapper();
            JObject info = Success(wrapper.Ask("GetCurrentVersionInfo"));
            Assert.Equal(Constants.CurrentVersion, (string)info["CurrentVersion"]);
            Assert.Equal(Constants.CurrentVersionInfo, (string)info["CurrentVersionInfo"]);
        }

        [Fact]
        public void DownloadAndOpenSetupEmitsProgressAndDownloadsTheSetup()
        {
            using var wrapper = new Wrapper(server.AppCastPath);
            server.WriteAppCast("2.0.0.0");
            wrapper.Send("DownloadAndOpenSetup");
            var progress = new List<double>();
            JObject status;
            do
            {
                // Every progress line must have an empty Error; lines are read until one has
                // IsDownloaded set to true.
                status = Success(wrapper.Next("DownloadAndOpenSetup"));
                Assert.Equal("", (string)status["Error"]);
                progress.Add((double)status["Progress"]);
            } while (!(bool)status["IsDownloaded"]);
            // Once sorted, the values must be 0, 5, … 100 plus one more 100, so 22 lines in all;
            // sorting allows them to arrive out of order.
            Assert.Equal(Enumerable.Range(0, 21).Select(i => i * 5.0).Append(100), progress.OrderBy(p => p));
            // The downloaded setup, under WrapperSetup in the wrapper's folder, must equal the
            // served file byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.Folder, "setup.exe")), File.ReadAllBytes(Path.Combine(wrapper.Folder, "WrapperSetup", "setup.exe")));
        }

        [Fact]
        public void AbortDownloadStopsTheDownloadAndRemovesItsFile()
        {
            using var wrapper = new Wrapper(server.AppCastPath);
            server.WriteAppCast("2.0.0.0", "big.exe");
            // Waiting for two DownloadAndOpenSetup lines makes sure the transfer has started
            // before the server is frozen.
            wrapper.Ask("DownloadAndOpenSetup");
            wrapper.Next("DownloadAndOpenSetup");
            // The server stands still, so the download is under way when it is aborted
            server.Signal("STOP");
            wrapper.Ask("AbortDownload");
            // The server is resumed only after AbortDownload has answered.
            server.Signal("CONT");
            string file = Path.Combine(wrapper.Folder, "WrapperSetup", "big.exe");
            // Polls for up to about 10 s for the partial file to disappear.
            for (int i = 0; i < 100 && File.Exists(file); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(file));
        }
    }
}
