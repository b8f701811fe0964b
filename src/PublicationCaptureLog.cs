/*
 * Appends one compact JSON object per line to capture-timings.jsonl in the given folder. Each
 * entry carries the UTC time, an operation id fixed for this instance and the milliseconds since
 * the instance was created, so entries from one capture run can be grouped and ordered.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    public sealed class PublicationCaptureLog
    {
        private readonly string path;
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private readonly string operation = Guid.NewGuid().ToString("N");
        private readonly object gate = new object();

        public PublicationCaptureLog(string folder)
        {
            path = Path.Combine(folder, "capture-timings.jsonl");
        }

        /// <summary>
        /// The hh format shows only the hours component, so a run of a day or more loses its days.
        /// </summary>
        public string ElapsedText { get { return elapsed.Elapsed.ToString(@"hh\:mm\:ss"); } }

        public void Record(string sheet, string stage)
        {
            // The lock serialises appends from concurrent callers on this instance. IO and access
            // errors are dropped so that a failed write does not interrupt the capture.
            lock (gate)
            {
                try
                {
                    var entry = new JObject
                    {
                        ["at_utc"] = DateTime.UtcNow.ToString("O"),
                        ["operation_id"] = operation,
                        ["elapsed_ms"] = elapsed.ElapsedMilliseconds,
                        ["sheet"] = sheet ?? "",
                        ["stage"] = stage,
                    };
                    File.AppendAllText(path, entry.ToString(Formatting.None) + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
