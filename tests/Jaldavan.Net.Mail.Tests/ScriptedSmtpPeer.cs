/*
 * A loopback SMTP server for the tests that runs on its own thread. Serve accepts connections one
 * at a time and hands each to Converse, which reads byte by byte, appends every byte to a shared
 * transcript, splits lines on CRLF and writes one reply per command. Tests read Received from
 * their own thread, so the transcript is guarded by a lock. Override, SplitEhlo and HangUp are
 * read as each line or connection arrives, and Dispose stops the listener, which ends the accept
 * loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Jaldavan.Net.Mail.Tests
{
    /// <summary>
    /// A scripted SMTP peer on 127.0.0.1 for the tests: it serves one connection after another,
    /// answers each command in one write (250, 354 to DATA, 221 to QUIT, unless Override gives a
    /// reply) and records every byte it receives.
    /// </summary>
    sealed class ScriptedSmtpPeer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Port reads it back after Start.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Keeps bytes from every connection, so one transcript spans all the sessions a test
        /// opens.
        /// </summary>
        readonly MemoryStream _received = new MemoryStream();

        /// <summary>Returns the reply to a command line, or null for the usual one.</summary>
        public Func<string, string> Override = line => null;

        /// <summary>Writes the EHLO reply in two writes, 200 ms apart.</summary>
        public bool SplitEhlo;

        /// <summary>Closes each connection at once, with no greeting.</summary>
        public bool HangUp;

        public ScriptedSmtpPeer()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public string Received
        {
            get { lock (_received) { return Encoding.ASCII.GetString(_received.ToArray()); } }
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped by Dispose
                }
                using (client)
                {
                    try
                    {
                        Converse(client.GetStream());
                    }
                    catch (IOException) { }
                }
            }
        }

        void Converse(NetworkStream stream)
        {
            if (HangUp)
            {
                return;
            }
            Write(stream, "220 localhost ready\r\n");
            StringBuilder line = new StringBuilder();
            bool inData = false;
            int b;
            // Reading one byte at a time records exactly what arrived, including dot-stuffed data
            // lines.
            while ((b = stream.ReadByte()) >= 0)
            {
                lock (_received) { _received.WriteByte((byte)b); }
                line.Append((char)b);
                // A line ends only at CRLF, and a bare LF stays inside it. For "RSET\r\n" the
                // check passes at the sixth byte and command is "RSET".
                if (b != '\n' || line.Length < 2 || line[line.Length - 2] != '\r')
                {
                    continue;
                }
                string command = line.ToString(0, line.Length - 2);
                line.Clear();
                // Data lines are not passed to Override and get no reply. Only a lone "." ends the
                // data, so a stuffed "..dot line" does not.
                if (inData)
                {
                    if (command == ".")
                    {
                        inData = false;
                        Write(stream, "250 OK queued\r\n");
                    }
                    continue;
                }
                // Override is asked about every command line, and a non-null answer replaces the
                // default reply chosen below.
                string reply = Override(command);
                if (command.StartsWith("EHLO"))
                {
                    reply = reply ?? "250-localhost\r\n250-SIZE 100000\r\n250 HELP\r\n";
                    if (SplitEhlo)
                    {
                        // The cut falls just after the first CRLF, so "250-localhost\r\n" goes out
                        // alone and the remaining lines follow after the pause, at the final
                        // Write.
                        int cut = reply.IndexOf("\r\n") + 2;
                        Write(stream, reply.Substring(0, cut));
                        Thread.Sleep(200);
                        reply = reply.Substring(cut);
                    }
                }
                else if (command == "DATA")
                {
                    reply = reply ?? "354 End data with <CR><LF>.<CR><LF>\r\n";
                    // An overridden refusal to DATA leaves the peer reading commands rather than
                    // data.
                    inData = reply.StartsWith("354");
                }
                else if (command == "QUIT")
                {
                    Write(stream, reply ?? "221 Bye\r\n");
                    // Returning ends the session; Serve's using closes the connection and goes
                    // back to accept the next one.
                    return;
                }
                Write(stream, reply ?? "250 OK\r\n");
            }
        }

        static void Write(NetworkStream stream, string reply)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(reply);
            stream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends Serve.
            _listener.Stop();
        }
    }
}
