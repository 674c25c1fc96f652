/*
 * Holds one mail address with an optional display name and renders it two ways: ToString for
 * reading, and ToSmtpString for message headers, where the name is MIME-encoded.
 */
using System.Text;
using Jaldavan.Text;
using System.Diagnostics;

namespace Jaldavan.Net.Mail
{
    [DebuggerDisplay("{DisplayName} <{Address}>")]
    public class MailAddress
    {
        private string _Address;

        private string _DisplayName;


        public MailAddress() { }

        public MailAddress(string Address) { this.Address = Address; }

        public MailAddress(string Address ,string DisplayName) { this.Address = Address; this.DisplayName = DisplayName; }

        public string Address
        {
            get { return _Address; }
            set { _Address = value; }
        }

        public string DisplayName
        {
            get { return _DisplayName; }
            set { _DisplayName = value; }
        }
     
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (this.DisplayName != null)
            {
                sb.Append(DisplayName);
            }

            sb.Append(" <");

            if (this.Address != null)
            {
                sb.Append(Address);
            }

            sb.Append(">");

            return sb.ToString();
        }

        /// <summary>
        /// Unlike ToString, writes the brackets only when Address is set, so a name-only address
        /// yields just the encoded word; the name goes through ISO-2022-JP B encoding.
        /// </summary>
        public string ToSmtpString()
        {
            StringBuilder sb = new StringBuilder();

            if (this.DisplayName != null)
            {
                sb.Append(TextConvert.UnicodeStringToJisBase64BEncodingString(DisplayName));

            }
            if (this.Address != null)
            {
                sb.Append(" <");
                sb.Append(Address);
                sb.Append(">");
 
            }

            return sb.ToString();
        }

    }
}
