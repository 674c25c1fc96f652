/*
 * Sends MailMessage objects over SMTP by turning each into MAIL, RCPT and DATA commands on an
 * SmtpTransporter. Open and Close share a flag under a lock on the transporter, so repeated opens
 * or closes do nothing; Open also sends EHLO after connecting. Send wraps one message in its own
 * open and close, while BeginBatch, any number of BatchSend calls and EndBatch reuse one
 * connection. BatchSend builds the headers and a plain or multipart/mixed body as one string for
 * DATA.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Jaldavan.Text;

namespace Jaldavan.Net.Mail
{
    public class SmtpClient : IDisposable
    {
        private SmtpTransporter _transporter;
        /// <summary>
        /// True between a completed Open and the next Close; read and written only under the
        /// transporter lock.
        /// </summary>
        private bool _ConnectionOpenFlag;



        public SmtpClient(string Host)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.SmtpClient(string Host) 開始");
            this._transporter = new SmtpTransporter(Host);
        }
        public SmtpClient(string Host, int Port)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.SmtpClient(string Host, int Port) 開始");
            this._transporter = new SmtpTransporter(Host, Port);
        }

        private void Open()
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.Open 開始");
            // Locking the transporter keeps two threads from both seeing the flag false and
            // opening twice.
            lock (this._transporter)
            {
                if (this._ConnectionOpenFlag == false)
                {
                    this._transporter.Open();
                    this._transporter.EHLO();
                    // Set only after EHLO returns, so if connecting or EHLO throws, the flag stays
                    // false and the next Open tries again.
                    this._ConnectionOpenFlag = true;
                }

            }

        }
        private void Close()
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.Close 開始");
            lock (this._transporter)
            {
                if (this._ConnectionOpenFlag == true)
                {
                    this._transporter.Close();
                    this._ConnectionOpenFlag = false;
                }
            }
        }
        /// <summary>
        /// One message on its own connection, which is closed whether or not sending throws.
        /// </summary>
        public void Send(MailMessage message)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.Send 開始");

            try
            {
                this.Open();
                // If BeginBatch already opened the connection, Open does nothing here, but the
                // finally block still closes it, which ends the batch.
                this.BatchSend(message);
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// BatchSend opens nothing itself, so it must come after this call and before EndBatch.
        /// </summary>
        public void BeginBatch()
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.BeginBatch 開始");
            this.Open();
        }


        public void EndBatch()
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.EndBatch 開始");
            this.Close();
        }


        /// <summary>
        /// Requires an open connection and at least one To address; a message with only CC or Bcc
        /// recipients is rejected.
        /// </summary>
        public void BatchSend(MailMessage message)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.BatchSend 開始");
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }

            if (message.From == null)
            {
                throw new ArgumentNullException("message.From");
            }

            if (message.To.Count <= 0)
            {
                throw new ArgumentOutOfRangeException("message.To");
            }

            // The envelope sender is the plain From address; the display name goes only into the
            // From header.
            this._transporter.MAIL(message.From.Address);

            List<string> AddrList = message.RcptToMailAddress;
            // Every To, CC and Bcc address gets its own RCPT command; that is what delivers to Bcc
            // recipients, whose addresses are written to no header.
            AddrList.ForEach(delegate(string value) { this._transporter.RCPT(value); });


            StringBuilder sbData = new StringBuilder();
            sbData.AppendLine(string.Format("From: {0}", message.From.ToSmtpString()));
            sbData.AppendLine(string.Format("To: {0}", message.To.ToSmtpString()));
           
            string subject = message.Subject == null ? "" : message.Subject;
            sbData.AppendLine(string.Format("Subject: {0}", TextConvert.UnicodeStringToJisBase64BEncodingString(subject)));
            if (message.CC.Count > 0)
            {
                sbData.AppendLine(string.Format("Cc: {0}", message.CC.ToSmtpString()));
            }
            // ReplyTo is never null, so the check is on its Address; the default empty instance
            // writes no header.
            if (message.ReplyTo.Address != null)
            {
                sbData.AppendLine(string.Format("Reply-To: {0}", message.ReplyTo.ToSmtpString()));
            }
            sbData.AppendLine("X-Mailer: Jaldavan.Net.Mail Ver1.0.0.0");
            sbData.AppendLine("MIME-Version: 1.0");

            // Custom headers follow the fixed ones; every value is B-encoded, but the names are
            // written as given.
            foreach (string key in message.Headers.Keys)
            {
                sbData.AppendLine(string.Format("{0}: {1}", key, TextConvert.UnicodeStringToJisBase64BEncodingString(message.Headers[key])));
            }

            if (message.AttachFiles.Count == 0)
            {
                Bodyの出力(sbData,message.Body);
            }
            else
            {
                // Every file is read and Base64-encoded before any part is written, so a missing
                // file throws FileNotFoundException before DATA, though after MAIL and RCPT have
                // been sent.
                List<string> ConvertAttachFiles = message.AttachFiles.ConvertAll<string>(delegate(string value)
                {
                    if (!File.Exists(value))
                    {
                        throw new FileNotFoundException(value + "は存在しませんでした");
                    }
                    byte[] contents = File.ReadAllBytes(value);
                    return Convert.ToBase64String(contents, Base64FormattingOptions.InsertLineBreaks);
                }
                );

                string body = message.Body == null ? "" : message.Body;
                
                string JisBody = TextConvert.UnicodeStringToJIS(body);
                string Boundary;
                // Draws boundaries until "--" plus the boundary appears neither in the JIS body
                // nor in any encoded attachment, so no content line can be read as a delimiter.
                do
                {
                    Boundary = MimeMultipart.CreateBoundary();
                } while (JisBody.Contains("--" + Boundary) || ConvertAttachFiles.FindAll(delegate(string value){ return value.Contains("--" + Boundary); }).Count > 0);

                sbData.AppendLine(string.Format("Content-Type: multipart/mixed; boundary=\"{0}\"", Boundary));
                sbData.AppendLine("Content-Transfer-Encoding: 7bit");
                sbData.AppendLine("");
                // The first delimiter opens the text part, which Bodyの出力 writes with its own
                // headers; each attachment then starts with the next delimiter, and the closing
                // delimiter has two trailing dashes.
                sbData.AppendLine(string.Format("--{0}", Boundary));
                 Bodyの出力(sbData,message.Body);

                 for (int ii = 0; ii < message.AttachFiles.Count; ii++)
                 {
                     sbData.AppendLine(string.Format("--{0}", Boundary));
                     sbData.AppendLine(string.Format("Content-Type: application/octet-stream; name=\"{0}\"", Path.GetFileName(message.AttachFiles[ii])));
                     sbData.AppendLine(string.Format("Content-Disposition: attachment; filename=\"{0}\"", Path.GetFileName(message.AttachFiles[ii])));
                     sbData.AppendLine("Content-Transfer-Encoding: base64");
                     sbData.AppendLine("");
                     sbData.AppendLine(ConvertAttachFiles[ii]);
                 }


                 sbData.AppendLine(string.Format("--{0}--", Boundary));
            }

            this._transporter.DATA(sbData.ToString());

            

        }

        /// <summary>
        /// Writes the headers of a text part and the body converted to ISO-2022-JP, both into the
        /// given builder.
        /// </summary>
        static void Bodyの出力(StringBuilder sbData, string Body)
        {
            JaldavanNetMailTraceSource.TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 0x1, "SmtpClient.Bodyの出力 開始");
            sbData.AppendLine("Content-Type: text/plain; charset=\"ISO-2022-JP\"");
            sbData.AppendLine("Content-Transfer-Encoding: 7bit");
            // The blank line ends the part headers, before any body.
            sbData.AppendLine("");

            // A null body still leaves a complete part with headers and the blank line, just no
            // content.
            if (Body == null)
            {
                return;
            }
            //"."が行頭にある場合、".."で置き換える
            Regex regex = new Regex("^[\\.]", RegexOptions.Multiline);
            // Multiline makes ^ match after every line break, so each line is stuffed: the lines
            // "ok" and ".end" become "ok" and "..end". This keeps a lone "." from ending the SMTP
            // data early.
            string SafeBody = regex.Replace(Body, "..");

            sbData.AppendLine(TextConvert.UnicodeStringToJIS(SafeBody));
        }

        ~SmtpClient()
        {
            this.Dispose(false);
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Disposes the transporter only on an explicit Dispose; from the finalizer the reference
        /// is just dropped, since the transporter may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (this._transporter != null))
                {
                    this._transporter.Dispose();
                }
            }
            finally
            {
                this._transporter = null;
            }
        }



        

 
    }

    
}
