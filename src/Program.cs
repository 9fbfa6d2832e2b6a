/*
 * Runs a line-based JSON protocol in which each non-blank input line gets a thread of its own.
 * Execute takes the first property of the line as the action and its object value as the
 * arguments. Dispatch routes the action to the database, NFC or update singleton. Emit writes
 * {action: result} as one line on the real standard output, under a lock. Because commands run at
 * the same time, their answers can arrive in any order, and an error, whether thrown or set by a
 * manager, is logged before its answer is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalviVan.Wrapper.JsonClassSupport;
using RalviVan.Wrapper.Manager;
using RalviVan.Wrapper.Utils;

namespace RalviVan.Wrapper
{
    /// <summary>
    /// The start: reads a JSON command a line on standard input, {"Action": {arguments}}, runs it on a
    /// thread of its own and answers {"Action": QueryCallback} on standard output. What the managers
    /// print goes to standard error. When the input ends, the commands in flight finish and it exits.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Opens the process's own standard output stream, which Console.SetOut in Main does not
        /// redirect; AutoFlush sends each answer out at once.
        /// </summary>
        private static readonly TextWriter Output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };

        private static void Main()
        {
            // From here on, anything written through Console goes to standard error, which keeps
            // standard output for protocol lines.
            Console.SetOut(Console.Error);
            Database.GetInstance();
            LogManager.GetInstance();
            NFC.GetInstance();
            Manager.SoftwareUpdate.GetInstance();

            List<Thread> commands = new List<Thread>();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                // A blank line gets no answer.
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // The copy is needed because line is declared outside the loop, and each lambda
                // must capture the text of its own iteration.
                string command = line;
                Thread thread = new Thread(() => Execute(command));
                thread.Start();
                commands.Add(thread);
            }
            // Waits for every started command, including long ones such as a download, before the
            // process exits.
            commands.ForEach(thread => thread.Join());
            //LogManager's thread reads its queue every 50 ms: let it write the last entries
            Thread.Sleep(200);
            Environment.Exit(0);
        }

        private static void Execute(string line)
        {
            // Stays empty if parsing fails, so a malformed line is answered under the key "".
            string action = "";
            QueryCallback result = new QueryCallback();
            try
            {
                // Only the first property is used: {"GetReaders":{}} gives the action GetReaders
                // with empty arguments, and text that is not a JSON object throws.
                JProperty command = JObject.Parse(line).Properties().First();
                action = command.Name;
                // A value that is not an object, such as null or a string, becomes an empty
                // JObject.
                Dispatch(action, line, command.Value as JObject ?? new JObject(), ref result);
            }
            catch (Exception ex)
            {
                // Any exception, including the NotImplementedException for an unknown action,
                // becomes code Error with the exception's message.
                result.SetError(QueryCallback.CodeEnum.Error, ex.Message);
            }
            if (result.ErrorCode != null)
                LogManager.GetInstance().Write(new Log { Title = action, Description = result.ErrorMessage, Note = line });
            // The answer is written after an error as well; only ErrorCode tells the two cases
            // apart.
            Emit(action, result);
        }

        // Each action is named after the manager method that it calls
        private static void Dispatch(string action, string line, JObject args, ref QueryCallback result)
        {
            NFC nfc = NFC.GetInstance();
            Manager.SoftwareUpdate update = Manager.SoftwareUpdate.GetInstance();
            // Database actions receive the whole raw line instead of the parsed arguments, and
            // their return value becomes Success.
            if (Database.AvailableDatabaseActions.Contains(action))
            {
                result.Success = Database.GetInstance().DoQuery(line);
                return;
            }
            switch (action)
            {
                case "ImportDatabase": Database.GetInstance().ImportDatabase(ref result, args); break;
                case "ExportDatabase": Database.GetInstance().ExportDatabase(ref result, args); break;
                case "GetReaders": result.Success = JsonConvert.SerializeObject(nfc.GetReaders()); break;
                case "GetCurrentReader": result.Success = nfc.GetCurrentReader(); break;
                case "SelectDefaultReader": result.Success = JsonConvert.SerializeObject(nfc.SelectDefaultReader()); break;
                case "SelectReader": result.Success = JsonConvert.SerializeObject(nfc.SelectReader(args.ToObject<SelectReader>().readerName)); break;
                case "WaitForNFC": nfc.WaitForNFC(ref result); break;
                case "cancelNFCAction": nfc.cancelNFCAction(); break;
                case "ReadNFC": nfc.ReadNFC(ref result, args.ToObject<ReadNFC>()); break;
                case "WriteNFC": nfc.WriteNFC(ref result, args.ToObject<WriteNFC>()); break;
                case "UpdateDeviceLock": nfc.UpdateDeviceLock(ref result, args.ToObject<UpdateDeviceLock>()); break;
                case "GetGALSABEXVersionReadNFC": nfc.GetGALSABEXVersionReadNFC(ref result); break;
                case "CheckUpdate": update.CheckUpdate(ref result); break;
                case "GetCurrentVersionInfo": update.GetCurrentVersionInfo(ref result); break;
                case "IsAvailableNewVersion": update.IsAvailableNewVersion(ref result); break;
                case "DownloadAndOpenSetup":
                    // DownloadProgress.Emit writes extra DownloadAndOpenSetup lines, so this
                    // command can answer more than once.
                    object payload = new DownloadProgress();
                    update.DownloadAndOpenSetup(ref result, ref payload);
                    break;
                case "AbortDownload": update.AbortDownload(); break;
                default: throw new NotImplementedException("This action doesn't exist: " + action);
            }
        }

        private static void Emit(string action, object value)
        {
            // Formatting.None keeps the answer on one line, which the line-based reader needs; for
            // example,
            // {"GetCurrentReader":{"Success":"...","ErrorCode":null,"ErrorMessage":null}}.
            string answer = new JObject { [action] = JToken.FromObject(value) }.ToString(Formatting.None);
            // The lock stops lines from concurrent command threads from interleaving.
            lock (Output)
                Output.WriteLine(answer);
        }

        // The payload of DownloadAndOpenSetup: each Emit is a line of its own
        public class DownloadProgress
        {
            /// <summary>
            /// Uses the same key as the final answer, so one command can produce several lines
            /// under DownloadAndOpenSetup.
            /// </summary>
            public void Emit(object value)
            {
                Program.Emit("DownloadAndOpenSetup", value);
            }
        }
    }
}
