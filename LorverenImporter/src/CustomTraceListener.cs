/*
 * Writes trace output to a UTF-8 log file, appending one line per call, each prefixed with the
 * current time in RFC 1123 form. Both TraceEvent overloads end in the one that formats the
 * message, tags it by event type and passes it to WriteLine. Write also routes to WriteLine, so
 * every entry ends in a newline.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Lorveren.Importer
{
    public class CustomTraceListener : TraceListener
    {
        private FileStream fs;
        private StreamWriter sw;

        /// <summary>
        /// Creates the log's folder if it is missing. The stream stays open until Close, with the
        /// default sharing for this constructor, which lets others read the file but not write it.
        /// </summary>
        public CustomTraceListener(string logFile)
        {
            FileInfo fi = new FileInfo(logFile);
            DirectoryInfo di = fi.Directory;
            if (!di.Exists)
                di.Create();
            fs = new FileStream(logFile, FileMode.Append, FileAccess.Write);
            sw = new StreamWriter(fs, Encoding.UTF8);
        }

        public override void TraceEvent(
            TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            TraceEvent(eventCache, source, eventType, id, message, null);
        }

        public override void TraceEvent(
            TraceEventCache eventCache, string source, TraceEventType eventType, int id,
            string format, params object[] args)
        {
            // With null args the text is used as it is, so braces in a plain message are not read
            // as format items; otherwise format "{0} done" with args ["x"] gives "x done".
            string message = args == null ? format : string.Format(format, args);
            switch (eventType)
            {
                case TraceEventType.Warning:
                    this.WriteLine("[WARN] " + message);
                    break;

                case TraceEventType.Error:
                    this.WriteLine("[ERR ] " + message);
                    break;

                case TraceEventType.Information:
                    this.WriteLine("[INFO] " + message);
                    break;

                // Verbose, Critical and all other types share a blank tag of the same width, which
                // keeps the messages aligned.
                default:
                    this.WriteLine("[    ] " + message);
                    break;
            }
        }

        public override void Write(string message)
        {
            WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            sw.WriteLine("{0} {1}", DateTimeOffset.Now.ToString("R"), message);
        }

        public override void Flush()
        {
            sw.Flush();
        }

        public override void Close()
        {
            if (sw != null)
                sw.Close();
            if (fs != null)
                fs.Close();
        }
    }
}
