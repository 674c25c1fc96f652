/*
 * Holds one parsed line of an SMTP server reply: the three-digit status code, whether more reply
 * lines follow, and the text after the code. 解析 fills the three properties from a raw line, and
 * ToString joins them with spaces for traces and exception messages.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Jaldavan.Net.Mail {
	/// <summary>
	/// サーバーから受信した生データ
	/// </summary>
	[DebuggerDisplay("{StatusCode} {NextFlag} {Message}")]
	public class SmtpRecivedData {
		int _StatusCode;
		bool _NextFlag;
		string _Message;

		/// <summary>
		/// ステータスコード
		/// </summary>
		public int StatusCode {
			get {
				return _StatusCode;
			}
			set {
				_StatusCode = value;
			}
		}

		/// <summary>
		/// 次の行にレスポンスデータがあるか
		/// </summary>
		public bool NextFlag {
			get {
				return _NextFlag;
			}
			set {
				_NextFlag = value;
			}
		}
		/// <summary>
		/// サーバーから送られてきたレスポンスメッセージ1行
		/// </summary>
		public string Message {
			get {
				return _Message;
			}
			set {
				_Message = value;
			}
		}

		/// <summary>
		/// 1行のレスポンスメッセージから、ステータスコード、次の行にレスポンスデータ
		/// があるかとメッセージを取り出す。
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1062:EnableRuleToValidateExternallyVisibleMethodArguments", Justification = "ちゃんとチェックしているはず……")]
		public void 解析(string ReadData) {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpRecivedData.解析(string ReadData) 開始");
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, ReadData);

			if (ReadData == null) {
				throw new ArgumentNullException("ReadData");
			}

			// Lines shorter than five characters are rejected, so the code, the separator and at
			// least one message character are always present.
			if (ReadData.Length < 5) {
				throw new ArgumentException("受け取ったデータサイズが4文字以下", "ReadData");
			}

			string StatusCode_Str = ReadData.Substring(0, 3);
			int data;

			if (!int.TryParse(StatusCode_Str, out data)) {
				throw new ArgumentException("ステータスコードが数字じゃない", "ReadData");
			}

			this.StatusCode = data;
			// In SMTP a hyphen in the fourth position marks a line that more reply lines follow,
			// as in "250-SIZE", and a space marks the last line. Any other character leaves
			// NextFlag as it was.
			string NextFlag_Str = ReadData.Substring(3, 1);

			if (NextFlag_Str == "-") {
				this.NextFlag = true;
			}

			// The message starts after the separator: on a new object, "250 OK" gives StatusCode
			// 250, NextFlag false and Message "OK".
			this.Message = ReadData.Substring(4);
		}

		public override string ToString() {
			StringBuilder temp = new StringBuilder();

			temp.Append(this.StatusCode.ToString());
			temp.Append(" ");
			// A bool prints as "True" or "False", so "250 OK" prints as "250 False OK".
			temp.Append(this.NextFlag.ToString());
			temp.Append(" ");
			temp.Append(this.Message);

			return temp.ToString();
		}
	}
}
