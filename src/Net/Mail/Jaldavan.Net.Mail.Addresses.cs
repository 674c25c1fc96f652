/*
 * Holds a list of MailAddress values and joins them into one comma-separated string, using either
 * each address's ToString form or its ToSmtpString form.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Jaldavan.Net.Mail {
	[DebuggerDisplay("{ToString}")]
	public class MailAddressCollection : List<MailAddress> {
		public void Add(string value) {
			base.Add(new MailAddress(value));
		}

		public override string ToString() {
			// 前フラグ turns true after the first address, so ", " goes only between entries; an empty
			// list gives an empty string.
			bool 前フラグ = false;
			StringBuilder temp = new StringBuilder();

			foreach (MailAddress address in this) {
				if (前フラグ) {
					temp.Append(", ");
				}

				temp.Append(address.ToString());
				前フラグ = true;
			}

			return temp.ToString();
		}

		public string ToSmtpString() {
			bool 前フラグ = false;
			StringBuilder temp = new StringBuilder();

			foreach (MailAddress address in this) {
				if (前フラグ) {
					temp.Append(", ");
				}

				temp.Append(address.ToSmtpString());
				前フラグ = true;
			}

			return temp.ToString();
		}
	}
}
