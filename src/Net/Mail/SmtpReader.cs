using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

namespace Jaldavan.Net.Mail
{
    /// <summary>
    /// Reads SMTP server replies from a network stream and splits them into one parsed entry per
    /// CRLF-terminated line.
    /// </summary>
    public class SmtpReader : IDisposable
    {
        NetworkStream _stream;

        object _StreamLockObject;

        StringBuilder _BufferBuilder;

        public SmtpReader(NetworkStream stream)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpReader.SmtpReader(NetworkStream stream) 開始");
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            this._stream = stream;

            this._StreamLockObject = new object();
            this._BufferBuilder = new StringBuilder();
        }
        /// <summary>
        /// Returns every line of a reply; a multi-line reply is read until an entry's NextFlag is
        /// false. If the connection closes before a complete line, the list ends with a null entry.
        /// </summary>
        public List<SmtpRecivedData> Read()
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpReader.Read() 開始");
            try
            {
                if (this._stream == null)
                {
                    throw new ArgumentNullException("stream");
                }

                List<SmtpRecivedData> list = new List<SmtpRecivedData>();

                SmtpRecivedData data;

                do
                {
                    // Each call consumes at most one line from the buffer; while no complete line
                    // is buffered, more is read from the stream, until the connection closes.
                    data = this.バッファの解析();
                    while (data == null && this.バッファに読み取る() > 0)
                    {
                        data = this.バッファの解析();
                    }
                    list.Add(data);
                } while (data != null && data.NextFlag);


                return list;
            }
            finally
            {
                JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpReader.Read() 終了");
            }
        }
        /// <summary>
        /// Takes the first line up to CRLF off the buffer and parses it; returns null when no CRLF
        /// is buffered yet, leaving a partial line in place.
        /// </summary>
        SmtpRecivedData バッファの解析()
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpReader.バッファの解析() 開始");
            try
            {
                lock (this._BufferBuilder)
                {

                    string ByteString = this._BufferBuilder.ToString();

                    if (ByteString.Contains("\r\n"))
                    {
                        int index = ByteString.IndexOf("\r\n");
                        string one = ByteString.Substring(0, index);
                        // Removes the line and its two-character CRLF so the next parse starts at
                        // the following line.
                        this._BufferBuilder.Remove(0, index + 2);

                        SmtpRecivedData data = new SmtpRecivedData();
                        data.解析(one);
                        JaldavanNetMailTraceSource.TraceSource.TraceData(System.Diagnostics.TraceEventType.Verbose, 0x1, data.ToString());
                        return data;
                    }

                }//lock
                return null;
            }
            finally
            {
                JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpReader.バッファの解析() 終了");
            }
        }

        /// <summary>
        /// Appends raw stream data to the buffer as ASCII; bytes above 0x7F do not survive this
        /// decoding. Returns the number of bytes read, 0 once the connection has closed.
        /// </summary>
        int バッファに読み取る()
        {
            int total = 0;
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpReader.バッファに読み取る() 開始");
            lock (this._StreamLockObject)
            {
                // A 2000-byte read chunk; longer replies are gathered by looping.
                byte[] bytes = new byte[2000];
                int numRead = 0;
                do
                {
                    if (_stream.CanRead)
                    {
                        // Read blocks until the server sends something; numRead of 0 means the
                        // connection closed and appends nothing.
                        numRead = this._stream.Read(bytes, 0, bytes.Length);
                        total += numRead;
                        string one = Encoding.ASCII.GetString(bytes, 0, numRead);
                        _BufferBuilder.Append(one);
                    }
                    else
                    {
                        JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0x1, "this._stream.CanRead");
                    }
                } while (_stream.DataAvailable);
            }
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpReader.バッファに読み取る() 終了");
            return total;
        }


        ~SmtpReader()
        {
            this.Dispose(false);
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Closes the stream only from Dispose; from the finalizer the reference is just dropped,
        /// since the stream may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (this._stream != null))
                {
                    this._stream.Close();
                }
            }
            finally
            {
                this._stream = null;
            }
        }
        
    }
    
}
