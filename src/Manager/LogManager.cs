/*
 * Queues log entries from any caller and writes them, on a single background thread, to the file
 * at Resources.LogFilePath, so Write returns without touching the disk. Write stamps each entry's
 * time and enqueues it. The thread started by the constructor polls the queue and appends each
 * entry as a block of text. Entries are written in the order they were queued.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using RalviVan.Wrapper.Properties;

namespace RalviVan.Wrapper.Manager
{
    public class LogManager
    {
        #region Privates

        private static LogManager instance = null;
        private ConcurrentQueue<Log> _queueEvent;
        #endregion

        #region Methods

        private LogManager() {
            _queueEvent = new ConcurrentQueue<Log>();

            // Set before the thread starts, because CheckDequeue's loop ends as soon as it sees
            // false.
            IsDebugMode = true;
            //Start thread per la lettura dalla queue
            Thread t1 = new Thread(CheckDequeue) { IsBackground = true };
            // As a background thread, it does not keep the process alive on exit.
            t1.Start();
        }

        // Metodo che ritorna l'istanza corrente
        public static LogManager GetInstance() {
            if (instance == null) {
                instance = new LogManager();
            }
            return instance;
        }
        #endregion

        #region Properties
        private bool IsDebugMode { get; set; }
        #endregion

        #region ForRedirectionOutputToFileCSV
        public void Write(Log log) {
            ObservedEvent(log);
        }

        #endregion

        #region Thread redirection Output

        /// <summary>
        /// Sleeps 50 ms while the queue is empty and otherwise handles one entry per pass. The loop
        /// runs as long as IsDebugMode stays true.
        /// </summary>
        private void CheckDequeue() {
            while (IsDebugMode) {
                if (!_queueEvent.Any())
                {
                    Thread.Sleep(50);
                    continue;
                }
                Log log = null;
                if (_queueEvent.TryDequeue(out log))
                {
                    ExecuteEvent(log);
                }
                else
                {
                    Thread.Sleep(10);
                }
            }
        }
        #endregion

        private void ExecuteEvent(Log writing) {
            #region Normal Log
            try {
                // The stream from File.Create is disposed at once so its handle is closed before
                // AppendText opens the file. Any failure here or while writing is printed to the
                // console, and that entry is dropped.
                if (!File.Exists(Resources.LogFilePath)) File.Create(Resources.LogFilePath).Dispose();

                using (StreamWriter w = File.AppendText(Resources.LogFilePath)) {
                    w.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
                    w.WriteLine("TITLE         : {0}", writing.Title);
                    w.WriteLine("Date          : {0}", writing.CreationDate.ToString("dd/MM/yyyy HH:mm:ss"));
                    if (!string.IsNullOrEmpty(writing.Description))
                        w.WriteLine("Description   : {0}", writing.Description);
                    if (!string.IsNullOrEmpty(writing.Note))
                        w.WriteLine("Note          : {0}", writing.Note);
                    w.WriteLine();
                }
            } catch (Exception e) {
                Console.WriteLine("Error writing the log to file: " + e.Message);
            }
            #endregion
        }

        #region Private Method

        private void ObservedEvent(Log ea) {
            // The time is taken when Write is called, not when the thread later writes the entry.
            ea.CreationDate = DateTime.Now;
            _queueEvent.Enqueue(ea);
        }

        #endregion
    }
}
