/*
 * Starts the built wrapper under dotnet in its own temp folder and exchanges one JSON object per
 * line with it over redirected standard streams. Each request is an object whose single key names
 * the action. The output handler parses every line into a blocking queue, and Next takes answers
 * from it, parking lines for other actions in a pending list. Close ends input and waits for exit,
 * while Dispose kills the process if needed and deletes the folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalviVan.Wrapper.Tests
{
    /// <summary>
    /// The built wrapper, started as a front end starts it, in a folder of its own (its working and temp folder).
    /// </summary>
    public sealed class Wrapper : IDisposable
    {
        /// <summary>
        /// A new temp directory is created per instance, before the constructor body runs.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("wrapper").FullName;
        private readonly Process process;
        private readonly BlockingCollection<JObject> lines = new BlockingCollection<JObject>();
        private readonly List<JObject> pending = new List<JObject>();

        public Wrapper(string appCastUrl = null)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RalviVan.Wrapper.dll"))
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The child's temp files land in Folder, so Dispose removes them too.
            info.Environment["TMPDIR"] = Folder;
            info.Environment["WRAPPER_APPCAST_URL"] = appCastUrl;
            process = Process.Start(info);
            // Error output is read without a handler and dropped, which keeps that pipe drained.
            process.BeginErrorReadLine();
            process.OutputDataReceived += (sender, e) =>
            {
                // A null line marks end of output; completing the queue lets TryTake fail at once
                // instead of waiting out the timeout.
                if (e.Data == null) lines.CompleteAdding(); else lines.Add(JObject.Parse(e.Data));
            };
            process.BeginOutputReadLine();
        }

        public void Send(string action, object args = null)
        {
            // For example, Send("open", new { path = "a" }) writes {"open":{"path":"a"}}, and no
            // args writes {"open":{}}.
            process.StandardInput.WriteLine(new JObject { [action] = JToken.FromObject(args ?? new { }) }.ToString(Formatting.None));
        }

        // The next answer line to the action, in the order they come; answers to other actions wait their turn
        public JToken Next(string action, int seconds = 30)
        {
            JObject line = pending.Find(l => l[action] != null);
            while (line == null)
            {
                // Fails the test when nothing arrives within the given seconds or output has
                // ended.
                Assert.True(lines.TryTake(out line, TimeSpan.FromSeconds(seconds)), "no answer to " + action);
                if (line[action] == null) { pending.Add(line); line = null; }
            }
            pending.Remove(line);
            return line[action];
        }

        public JToken Ask(string action, object args = null)
        {
            Send(action, args);
            return Next(action);
        }

        public void Close()
        {
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(30000), "the wrapper did not exit");
        }

        public void Dispose()
        {
            // Kill(true) also ends the child's descendant processes.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
