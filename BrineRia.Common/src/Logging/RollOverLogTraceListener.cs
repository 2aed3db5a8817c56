/*
 * Writes trace output to a file whose name carries the current date and moves to a new file when
 * the local day changes. The constructor opens today's file in append mode. Each string Write and
 * WriteLine takes a lock, checks that the stored date still equals today, and if not closes the
 * writer and opens the next dated file before writing. Exceptions inside those calls are
 * swallowed, so a failed write or rollover loses the message without telling the caller.
 */
namespace BrineRia.Common.Logging
{
    using System.Diagnostics;
    using System.IO;

    using System;

    /// <summary>
    /// Trace listener that writes into a file which rolls over to a new dated file each day.
    /// </summary>
    public sealed class RollOverLogTraceListener : TraceListener
    {
        private string _fileName;

        /// <summary>
        /// Date of the file now open; only GenerateFilename sets it, so it always matches
        /// _traceWriter.
        /// </summary>
        private DateTime _currentDate;

        private StreamWriter _traceWriter;

        /// <summary>
        /// Keeps the rollover check and the write together, so two threads cannot both close and
        /// reopen the writer.
        /// </summary>
        private readonly object _syncRoot = new object();

        public RollOverLogTraceListener(string fileName)
        {
            this._fileName = fileName;

            // Append mode lets a restart on the same day continue the existing file; a failure
            // here escapes the constructor, unlike failures in later writes.
            this._traceWriter = new StreamWriter(this.GenerateFilename(), true);
            this._traceWriter.AutoFlush = true;
        }

        public override void Write(string value)
        {
            try
            {
                lock (this._syncRoot)
                {
                    this.CheckRollover();
                    this._traceWriter.Write(value);
                }
            }
            catch (Exception)
            {
            }
        }

        public override void WriteLine(string value)
        {
            try
            {
                lock (this._syncRoot)
                {
                    this.CheckRollover();
                    this._traceWriter.WriteLine(value);
                }
            }
            catch (Exception)
            {
            }
        }

        public override void Write(object o, string category)
        {
            // ToString runs outside the try, so a null object throws to the caller; the category
            // is dropped.
            this.Write(o.ToString());
        }

        public override void WriteLine(object o)
        {
            this.WriteLine(o.ToString());
        }

        public override void WriteLine(string message, string category)
        {
            this.WriteLine(message);
        }

        public override void WriteLine(object o, string category)
        {
            this.WriteLine(o.ToString());
        }

        /// <summary>
        /// Example: "logs/app.txt" becomes "logs/app_yyyyMMdd.txt" with today's date filled in, and
        /// _currentDate is set as a side effect.
        /// </summary>
        private string GenerateFilename()
        {
            this._currentDate = DateTime.Today;
            return Path.Combine(
                    Path.GetDirectoryName(this._fileName),
                    Path.GetFileNameWithoutExtension(this._fileName)
                    + "_"
                    + this._currentDate.ToString("yyyyMMdd")
                    + Path.GetExtension(this._fileName)
                    );
        }

        private void CheckRollover()
        {
            // Checked only when something is written, so after midnight the old file stays open
            // until the next message arrives.
            if (this._currentDate.CompareTo(DateTime.Today) != 0)
            {
                this._traceWriter.Close();

                this._traceWriter = new StreamWriter(this.GenerateFilename(), true);
                this._traceWriter.AutoFlush = true;
            }
        }

        /// <summary>
        /// Flushes and closes the current file only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this._traceWriter.Flush();
                this._traceWriter.Close();
            }
        }
    }
}
