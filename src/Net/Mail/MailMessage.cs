/*
 * Gathers what is needed to send one message: the sender, the To, CC and Bcc lists, a reply
 * address, subject, body, attachment file paths and extra headers. The parameterless constructor
 * fills every collection and address with an empty instance, and the setters reject null, so the
 * code that builds the SMTP text can read them without null checks. The collections are replaced
 * only inside the class; callers add to them. RcptToMailAddress flattens the three recipient lists
 * into the plain addresses used for RCPT commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Jaldavan.Text;

namespace Jaldavan.Net.Mail
{
    public class MailMessage
    {
        private MailAddress _From;

        private MailAddressCollection _To;
        private MailAddressCollection _CC;
        private MailAddressCollection _Bcc;
        private MailAddress _ReplyTo;

        private string _Subject;
        private string _Body;

        private List<string> _AttachFiles;
        /// <summary>
        /// Extra header names and values; each value is MIME-encoded when the message is written.
        /// </summary>
        private NameValueCollection _Headers;



        public MailMessage()
        {
            this.From = new MailAddress();
            this.To = new MailAddressCollection();
            this.CC = new MailAddressCollection();
            this.Bcc = new MailAddressCollection();
            // An empty address whose Address is null; the sending code writes a Reply-To header
            // only once Address is set.
            this.ReplyTo = new MailAddress();
            this.Headers = new NameValueCollection();
            this.AttachFiles = new List<string>();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so To exists before the recipient is
        /// added.
        /// </summary>
        public MailMessage(MailAddress From,MailAddress To):this()
        {
            this.From = From;
            this.To.Add(To);
        }
        
        /// <summary>
        /// Only the sender's string becomes a MailAddress here; the recipient string is passed to
        /// the collection's Add as it is.
        /// </summary>
        public MailMessage(string From, string To) : this()
        {
            this.From = new MailAddress(From);
            this.To.Add(To);
        }

        public MailAddress From
        {
            get { return _From; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _From = value;
            }
        }

        public MailAddressCollection To
        {
            get { return _To; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _To = value;
            }
        }


        public MailAddressCollection CC
        {
            get { return _CC; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _CC = value;
            }
        }

        public MailAddressCollection Bcc
        {
            get { return _Bcc; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _Bcc = value;
            }
        }

        public MailAddress ReplyTo
        {
            get { return _ReplyTo; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _ReplyTo = value;
            }
        }


        public string Subject
        {
            get { return _Subject; }
            set { _Subject = value; }
        }

        public string Body
        {
            get { return _Body; }
            set { _Body = value; }
        }

        public List<string> AttachFiles
        {
            get { return _AttachFiles; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _AttachFiles = value;
            }
        }

        public NameValueCollection Headers
        {
            get { return _Headers; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                _Headers = value;
            }

        }


        /// <summary>
        /// Builds a new list on each read, in the order To, then CC, then Bcc, with one entry per
        /// address. Duplicates across the lists are kept and display names are dropped. Changing
        /// the returned list does not change the message.
        /// </summary>
        public List<string> RcptToMailAddress
        {
            get
            {
                List<string> MailAddressList = new List<string>();
                this.To.ForEach(delegate(MailAddress value){ MailAddressList.Add(value.Address); });
                this.CC.ForEach(delegate(MailAddress value) { MailAddressList.Add(value.Address); });
                this.Bcc.ForEach(delegate(MailAddress value) { MailAddressList.Add(value.Address); });

                return MailAddressList;
            }
        }

        
    }
}
