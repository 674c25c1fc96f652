/*
 * Exercises the mail client against ScriptedSmtpPeer by checking the exact bytes the peer
 * received. The SmtpClient tests cover one session per Send, header encoding, dot-stuffing,
 * attachments, refusals and batching. The SmtpTransporter tests call commands one by one and check
 * the order it enforces, and the last two test the reply reader and single-line parsing directly.
 * Each test owns its peer, so the transcript holds only that test's sessions.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Jaldavan.Net.Mail.Tests
{
    public class SmtpTests
    {
        static int Count(string text, string part)
        {
            // Escaping makes the part match literally, so characters such as '.' match only
            // themselves.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        static MailMessage NewMessage()
        {
            MailMessage message = new MailMessage("from@example.com", "to@example.com");
            message.Subject = "件名";
            // The Japanese text forces encoded headers and a JIS body, the bare LFs test CRLF
            // conversion, and the line starting with "." tests dot-stuffing.
            message.Body = "本文\n.dot line\nlast";
            return message;
        }

        [Fact]
        public void Send_WritesOneSessionInCrlfWithEncodedHeadersAndStuffedBody()
        {
            using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
            using (SmtpClient client = new SmtpClient("127.0.0.1", peer.Port))
            {
                MailMessage message = NewMessage();
                message.To.Add(new MailAddress("two@example.com", "日本語"));
                message.CC.Add("cc@example.com");
                message.Bcc.Add("bcc@example.com");
                message.ReplyTo = new MailAddress("reply@example.com");
                message.Headers.Add("X-Test", "本文");

                client.Send(message);

                string received = peer.Received;
                // The envelope order is MAIL FROM, then RCPT for To, CC and Bcc in that order,
                // then DATA; the greeting name is the bracketed address literal.
                Assert.StartsWith("EHLO [127.0.0.1]\r\nMAIL FROM:from@example.com\r\nRCPT TO:to@example.com\r\n"
                    + "RCPT TO:two@example.com\r\nRCPT TO:cc@example.com\r\nRCPT TO:bcc@example.com\r\nDATA\r\n", received);
                // The lookbehind fails on any LF that lacks a CR just before it, anywhere in the
                // session.
                Assert.DoesNotMatch("(?<!\r)\n", received);
                // The To header lists both To addresses, and only the one with a display name gets
                // an encoded word.
                Assert.Contains("\r\nTo:  <to@example.com>, =?ISO-2022-JP?B?GyRCRnxLXDhsGyhC?= <two@example.com>\r\n", received);
                Assert.Contains("\r\nSubject: =?ISO-2022-JP?B?GyRCN29MPhsoQg==?=\r\n", received);
                Assert.Contains("\r\nCc:  <cc@example.com>\r\n", received);
                Assert.Contains("\r\nReply-To:  <reply@example.com>\r\n", received);
                // The Bcc address was used for RCPT but must not appear as a header.
                Assert.DoesNotContain("Bcc:", received);
                Assert.Contains("\r\nX-Test: =?ISO-2022-JP?B?GyRCS1xKOBsoQg==?=\r\n", received);
                // The body's bare LFs became CRLF, and ".dot line" gained a leading dot.
                Assert.Contains("\r\nContent-Transfer-Encoding: 7bit\r\n\r\n\u001b$BK\\J8\u001b(B\r\n..dot line\r\nlast\r\n", received);
                Assert.EndsWith("\r\n.\r\nQUIT\r\n", received);
            }
        }

        [Fact]
        public void Send_WaitsForTheRestOfAReplyWrittenInTwoParts()
        {
            using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
            using (SmtpClient client = new SmtpClient("127.0.0.1", peer.Port))
            {
                peer.SplitEhlo = true;
                // With the EHLO reply arriving in two writes 200 ms apart, the session must still
                // run in the same order through to QUIT.
                client.Send(NewMessage());

                Assert.StartsWith("EHLO [127.0.0.1]\r\nMAIL FROM:from@example.com\r\nRCPT TO:to@example.com\r\nDATA\r\n", peer.Received);
                // In the transporter test, DATA("body") ends in "body\r\n.\r\n", so the blank line
                // here shows that the client's message text already ended in CRLF before the
                // terminator.
                Assert.EndsWith("\r\nlast\r\n\r\n.\r\nQUIT\r\n", peer.Received);
            }
        }

        [Fact]
        public void Send_RefusesNullMessageEmptyToAndARefusingReplyThenSendsAgain()
        {
            using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
            using (SmtpClient client = new SmtpClient("127.0.0.1", peer.Port))
            {
                Assert.Throws<ArgumentNullException>(() => client.Send(null));
                // A message built with no addresses has an empty To and throws
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => client.Send(new MailMessage()));

                peer.Override = line => line.StartsWith("RCPT") ? "501 5.1.3 Bad recipient address\r\n" : null;
                // The 501 refusal surfaces as a NotSupportedException whose message holds both the
                // code and the server's text.
                NotSupportedException refused = Assert.Throws<NotSupportedException>(() => client.Send(NewMessage()));
                Assert.Contains("501", refused.Message);
                Assert.Contains("Bad recipient address", refused.Message);

                peer.Override = line => null;
                // After the refusal the same client must still complete a send; Received holds
                // every session, so EndsWith checks the last one.
                client.Send(NewMessage());
                Assert.EndsWith("\r\n.\r\nQUIT\r\n", peer.Received);
            }
        }

        [Fact]
        public void Send_AttachesEachFileAsABase64Part()
        {
            // A random name keeps the file apart from other runs, and finally deletes it even when
            // an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, "attached\r\n");
            try
            {
                using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
                using (SmtpClient client = new SmtpClient("127.0.0.1", peer.Port))
                {
                    MailMessage message = NewMessage();
                    message.AttachFiles.Add(path);
                    client.Send(message);

                    string received = peer.Received;
                    // The boundary is captured from the header so the part checks below can use
                    // the same value.
                    Match boundary = Regex.Match(received, "Content-Type: multipart/mixed; boundary=\"([A-Za-z0-9]{70})\"\r\n");
                    Assert.True(boundary.Success);
                    // The text part comes first, still JIS in 7bit, right after the first boundary
                    // line.
                    Assert.Contains("Content-Transfer-Encoding: 7bit\r\n\r\n--" + boundary.Groups[1].Value + "\r\n"
                        + "Content-Type: text/plain; charset=\"ISO-2022-JP\"\r\nContent-Transfer-Encoding: 7bit\r\n\r\n\u001b$BK\\J8", received);
                    string name = Path.GetFileName(path);
                    // The attachment part carries the file's bytes, "attached\r\n", in base64, and
                    // the closing boundary ends with "--".
                    Assert.Contains("--" + boundary.Groups[1].Value + "\r\nContent-Type: application/octet-stream; name=\"" + name + "\"\r\n"
                        + "Content-Disposition: attachment; filename=\"" + name + "\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"
                        + "YXR0YWNoZWQNCg==\r\n--" + boundary.Groups[1].Value + "--\r\n", received);
                    Assert.DoesNotMatch("(?<!\r)\n", received);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Send_MissingAttachmentThrowsBeforeData()
        {
            using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
            using (SmtpClient client = new SmtpClient("127.0.0.1", peer.Port))
            {
                MailMessage message = NewMessage();
                message.AttachFiles.Add(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
                // The missing file must fail before DATA goes out, so no part of the message
                // reaches the server.
                Assert.Throws<FileNotFoundException>(() => client.Send(message));
                Assert.DoesNotContain("DATA", peer.Received);
            }
        }

        [Fact]
        public void Batch_SendsEveryMessageOverOneConnection()
        {
            using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
            using (SmtpClient client = new SmtpClient("127.0.0.1", peer.Port))
            {
                // Between BeginBatch and EndBatch the connection stays open, so one EHLO and one
                // QUIT wrap both messages, each with its own DATA.
                client.BeginBatch();
                client.BatchSend(NewMessage());
                client.BatchSend(new MailMessage("from@example.com", "other@example.com"));
                client.EndBatch();

                string received = peer.Received;
                Assert.Equal(1, Count(received, "EHLO"));
                // The CRLFs around DATA make the count match only the command line itself.
                Assert.Equal(2, Count(received, "\r\nDATA\r\n"));
                Assert.Contains("RCPT TO:other@example.com\r\n", received);
                Assert.Equal(1, Count(received, "QUIT"));
            }
        }

        [Fact]
        public void Transporter_RunsEachCommandOfASession()
        {
            using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
            {
                SmtpTransporter transporter = new SmtpTransporter();
                // Init only sets the host and port. Open connects and reads the greeting, each
                // later call writes one command and checks its reply, and Close sends QUIT.
                transporter.Init("127.0.0.1", peer.Port);
                transporter.Open();
                transporter.EHLO();
                transporter.MAIL("a@example.com");
                transporter.RSET();
                transporter.MAIL("a@example.com");
                transporter.RCPT("b@example.com");
                transporter.DATA("Subject: x\r\n\r\nbody");
                transporter.Close();

                // RSET lets the second MAIL start a fresh transaction, and the DATA text gets
                // "\r\n.\r\n" appended after it.
                Assert.Equal("EHLO [127.0.0.1]\r\nMAIL FROM:a@example.com\r\nRSET\r\nMAIL FROM:a@example.com\r\n"
                    + "RCPT TO:b@example.com\r\nDATA\r\nSubject: x\r\n\r\nbody\r\n.\r\nQUIT\r\n", peer.Received);
            }
        }

        [Fact]
        public void Transporter_RefusesACommandOutOfOrderOrAnUnexpectedReply()
        {
            using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
            using (SmtpTransporter transporter = new SmtpTransporter("127.0.0.1", peer.Port))
            {
                // EHLO before Open is refused.
                Assert.Throws<NotSupportedException>(() => transporter.EHLO());
                peer.HangUp = true;
                // With HangUp set the greeting never arrives, so Open fails; the next Open gets a
                // new connection that answers normally.
                Assert.Throws<NotSupportedException>(() => transporter.Open());
                peer.HangUp = false;
                transporter.Open();
                // MAIL before EHLO and DATA before any RCPT are both refused.
                Assert.Throws<NotSupportedException>(() => transporter.MAIL("a@example.com"));
                transporter.EHLO();
                Assert.Throws<NotSupportedException>(() => transporter.DATA("x"));

                peer.Override = line => line.StartsWith("MAIL") ? "550 5.7.1 Sender refused\r\n" : null;
                // A 550 to MAIL surfaces with the server's text, and RCPT then fails too, since no
                // MAIL has been accepted in this session.
                Assert.Contains("Sender refused", Assert.Throws<NotSupportedException>(() => transporter.MAIL("a@example.com")).Message);
                Assert.Throws<NotSupportedException>(() => transporter.RCPT("b@example.com"));
            }
        }

        [Fact]
        public void Reader_ReturnsEveryLineOfAMultiLineReply()
        {
            using (ScriptedSmtpPeer peer = new ScriptedSmtpPeer())
            using (TcpClient connection = new TcpClient("127.0.0.1", peer.Port))
            {
                NetworkStream stream = connection.GetStream();
                SmtpReader reader = new SmtpReader(stream);
                // The greeting is a single line with code 220.
                Assert.Equal(220, Assert.Single(reader.Read()).StatusCode);

                byte[] ehlo = Encoding.ASCII.GetBytes("EHLO x\r\n");
                stream.Write(ehlo, 0, ehlo.Length);
                var reply = reader.Read();

                // Read keeps collecting lines until one lacks the "-" continuation mark, so the
                // three-line EHLO reply comes back whole.
                Assert.Equal(3, reply.Count);
                Assert.True(reply[0].NextFlag && reply[1].NextFlag && !reply[2].NextFlag);
                // Message holds the text with the code and its separator removed.
                Assert.Equal("SIZE 100000", reply[1].Message);
                Assert.Equal("HELP", reply[2].Message);
            }
        }

        [Fact]
        public void RecivedData_ParsesALineAndRefusesAShortOrNonNumericOne()
        {
            SmtpRecivedData data = new SmtpRecivedData();
            // In "250-SIZE 100", the first three characters give 250, the "-" sets NextFlag, and
            // the rest becomes Message.
            data.解析("250-SIZE 100");
            Assert.Equal(250, data.StatusCode);
            Assert.True(data.NextFlag);
            Assert.Equal("SIZE 100", data.Message);

            // "250 " has nothing after the separator and "OK. fine" has no numeric code, so both
            // throw ArgumentException.
            Assert.Throws<ArgumentException>(() => new SmtpRecivedData().解析("250 "));
            Assert.Throws<ArgumentException>(() => new SmtpRecivedData().解析("OK. fine"));
        }
    }
}
