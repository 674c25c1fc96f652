/*
 * Writes text to an SMTP stream. Each value is traced, then written through a StreamWriter that
 * flushes after every write and ends lines with CRLF. Write sends a value unchanged, while
 * WriteLine normalizes its line breaks first.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Jaldavan.Net.Mail
{
    public class SmtpWriter : IDisposable
    {
        StreamWriter _writer;

        public SmtpWriter(Stream stream)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpWriter.SmtpWriter(Stream stream) 開始");
            // This constructor uses UTF-8 without a byte order mark, so characters below 0x80 go
            // out as single bytes.
            this._writer = new StreamWriter(stream);
            // AutoFlush sends each command at once, so the server has it before the client waits
            // for a reply.
            this._writer.AutoFlush = true;
            this._writer.NewLine = "\r\n";
        }

        public void Write(string value)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpWriter.Write(string value) 開始");
            JaldavanNetMailTraceSource.TraceSource.TraceData(System.Diagnostics.TraceEventType.Verbose, 0x1, value);
            this._writer.Write(value);
        }
        public void WriteLine(string value)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpWriter.WriteLine(string value) 開始");
            JaldavanNetMailTraceSource.TraceSource.TraceData(System.Diagnostics.TraceEventType.Verbose, 0x1, value);
            // Every line break in the value, and the one after it, goes out as CRLF, as SMTP needs,
            // whatever the platform's line end.
            this._writer.WriteLine(Regex.Replace(value ?? "", "\r?\n", "\r\n"));
        }

        ~SmtpWriter()
        {
            this.Dispose(false);
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                // Closing the StreamWriter also closes the stream it wraps.
                if (disposing && (this._writer != null))
                {
                    this._writer.Close();
                }
            }
            finally
            {
                this._writer = null;
            }
        }
        
    }


}
