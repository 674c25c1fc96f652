/*
 * Drives one SMTP conversation over a TCP connection as a state machine kept in ステート. Open
 * connects and expects a 220 greeting; EHLO then allows mail transactions, in which MAIL, one or
 * more RCPT and DATA must come in that order, and RSET goes back to the start of a transaction.
 * Each command writes a line through ライタ, reads the reply through リーダ and checks only the first
 * reply line's status code; any other code throws NotSupportedException carrying that line and
 * leaves ステート unchanged. Close or Dispose sends QUIT when connected and then releases the
 * connection.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Jaldavan.Security;

namespace Jaldavan.Net.Mail {
	/// <summary>
	/// SMTP通信層のクラスです。コネクションの確立から切断された時まで面倒を見ます。
	/// </summary>
	/// <remarks>
	/// <para>添付ファイルや文章、ユーザー認証に関する面倒は見ません。
	/// なので <see cref="Close()"/> の呼び出しを忘れないようにしましょう
	/// （Using構文を使うとか）。デストラクタもありますが信じられないので。</para>
	/// </remarks>
	public class SmtpTransporter : IDisposable {
		#region fields

		/// <summary>
		/// Null until a constructor or Init sets it; Open refuses to connect while it is null.
		/// </summary>
		string _Host;

		/// <summary>
		/// SMTPの状態
		/// </summary>
		SmtpState ステート;
		/// <summary>
		/// Open creates the connection, its stream, and a reader and writer that both work on that
		/// one stream; Dispose closes them and sets all four back to null.
		/// </summary>
		TcpClient コネクション;
		NetworkStream ストリーム;
		SmtpReader リーダ;
		SmtpWriter ライタ;
		#endregion

		#region プロパティ
		/// <summary>
		/// 接続先サーバーアドレス
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings", Justification = "URIではない。単に文字列")]
		public string Host {
			get {
				return _Host;
			}
			private set {
				_Host = value;
			}
		}

		public int Port {
			get {
				return _Port;
			}
			private set {
				_Port = value;
			}
		}

		/// <summary>
		/// Used when only a host is given, because Init(string) sets the host and leaves the port
		/// as it is.
		/// </summary>
		int _Port = 25;
		#endregion

		public SmtpTransporter() {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.SmtpTransporter() 開始");
		}

		public SmtpTransporter(string Host) {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.SmtpTransporter(string Host) 開始");
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, Host);

			Init(Host);
		}

		public SmtpTransporter(string Host, int Port) {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.SmtpTransporter(string Host, int Port) 開始");
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, Host);
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, Port);

			Init(Host, Port);
		}

		/// <summary>
		/// Sets only the host, so the port keeps 25 or whatever an earlier Init gave it.
		/// </summary>
		public void Init(string Host) {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.Init(string Host) 開始");
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, Host);

			this._Host = Host;
		}

		/// <summary>
		/// 送信先設定初期化
		/// </summary>
		public void Init(string Host, int Port) {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.Init(string Host, int Port) 開始");
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, Host);
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, Port);

			this.Host = Host;
			this.Port = Port;
		}

		/// <summary>
		/// Only allowed from the before-connection state. On success the state moves to
		/// after-connection; if the greeting is not 220 the socket stays open, but the state does
		/// not change, and the next Open closes it before it connects again.
		/// </summary>
		public void Open() {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.Open() 開始");

			if (this._Host == null) {
				throw new ArgumentNullException("Host");
			}

			// Only the before-connection state may connect, so an open conversation is never
			// replaced without going through Close or Dispose first.
			if (ステート != SmtpState.コネクション前) {
				throw new NotSupportedException("コネクション前状態でなければOpen出来ないので、エラーとする");
			}

			if (コネクション != null) { コネクション.Close(); }
			コネクション = new TcpClient(Host, Port);
			ストリーム = コネクション.GetStream();

			リーダ = new SmtpReader(ストリーム);
			ライタ = new SmtpWriter(ストリーム);

			// The reader returns every line of one reply; only the first line's code decides the
			// outcome.
			List<SmtpRecivedData> 応答 = リーダ.Read();

			if (応答 == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答.Count == 0 || 応答[0] == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答[0].StatusCode == 220) {
				ステート = SmtpState.コネクション後;
			} else {
				throw new NotSupportedException(応答[0].ToString());
			}
		}

		/// <summary>
		/// EHLO送信
		/// </summary>
		public void EHLO() {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.EHLO() 開始");

			if (ステート != SmtpState.コネクション後) {
				throw new NotSupportedException("コネクション後状態でなければOpen出来ないので、エラーとする");
			}

			// Sends a fixed address literal as the client's identity instead of a host name.
			ライタ.WriteLine("EHLO [127.0.0.1]");
			List<SmtpRecivedData> 応答 = リーダ.Read();

			if (応答 == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答.Count == 0 || 応答[0] == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答[0].StatusCode == 250) {
				ステート = SmtpState.メールトランザクション前;
			} else {
				throw new NotSupportedException(応答[0].ToString());
			}
		}

		/// <summary>
		/// RSET送信
		/// </summary>
		public void RSET() {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.RSET() 開始");

			// RSET is accepted after EHLO, after MAIL and after RCPT, and in every case leaves the
			// transporter ready for a new MAIL.
			if (ステート == SmtpState.コネクション前 || ステート == SmtpState.コネクション後) {
				throw new NotSupportedException("初期応答後状態でなければRSET出来ないので、エラーとする");
			}

			ライタ.WriteLine("RSET");
			List<SmtpRecivedData> 応答 = リーダ.Read();

			if (応答 == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答.Count == 0 || 応答[0] == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答[0].StatusCode == 250) {
				ステート = SmtpState.メールトランザクション前;
			} else {
				throw new NotSupportedException(応答[0].ToString());
			}
		}

		/// <summary>
		/// MAIL送信
		/// </summary>
		/// <param name="FromAddress">送信元メールアドレス</param>
		public void MAIL(string FromAddress) {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.MAIL() 開始");
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, FromAddress);

			if (ステート != SmtpState.メールトランザクション前) {
				throw new NotSupportedException("メールトランザクション前状態でなければMAIL出来ないので、エラーとする");
			}

			// Stripping CR and LF keeps the argument from ending this command line and starting
			// another one. The address is written exactly as given after the colon, so any angle
			// brackets come from the caller.
			ライタ.WriteLine("MAIL FROM:" + 改行除去(FromAddress));
			List<SmtpRecivedData> 応答 = リーダ.Read();

			if (応答 == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答.Count == 0 || 応答[0] == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答[0].StatusCode == 250) {
				ステート = SmtpState.メールトランザクション開始後;
			} else {
				throw new NotSupportedException(応答[0].ToString());
			}
		}

		/// <summary>
		/// RCPT送信
		/// </summary>
		/// <param name="ToAddress">送信先メールアドレス</param>
		public void RCPT(string ToAddress) {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.RCPT(string ToAddress) 開始");
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, ToAddress);

			// Also allowed after RCPT, so calling RCPT again adds further recipients to the same
			// transaction.
			if (ステート != SmtpState.メールトランザクション開始後 && ステート != SmtpState.RCPT後) {
				throw new NotSupportedException("メールトランザクション開始後, RCPT後状態でなければRCPT出来ないので、エラーとする");
			}

			ライタ.WriteLine("RCPT TO:" + 改行除去(ToAddress));
			List<SmtpRecivedData> 応答 = リーダ.Read();

			if (応答 == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答.Count == 0 || 応答[0] == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答[0].StatusCode == 250) {
				ステート = SmtpState.RCPT後;
			} else {
				throw new NotSupportedException(応答[0].ToString());
			}
		}

		/// <summary>
		/// DATA送信
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1062:EnableRuleToValidateExternallyVisibleMethodArguments", Justification = "空文字は許可")]
		public void DATA(string rawdata) {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.DATA(string rawdata) 開始");
			JaldavanNetMailTraceSource.TraceSource.TraceData(TraceEventType.Verbose, 1, rawdata);

			if (ステート != SmtpState.RCPT後) {
				throw new NotSupportedException("RCPT後状態でなければDATA出来ないので、エラーとする");
			}

			ライタ.WriteLine("DATA");
			List<SmtpRecivedData> 応答 = リーダ.Read();

			if (応答 == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答.Count == 0 || 応答[0] == null) { throw new NotSupportedException("応答がありませんでした"); }
			// 354 is the server's go-ahead for the message body; any other code stops here before
			// any body text is sent.
			if (応答[0].StatusCode != 354) {
				throw new NotSupportedException(応答[0].ToString());
			}

			// The body is written as it stands: lines starting with "." are not dot-stuffed here,
			// so the caller stuffs them, as SmtpClient does; a lone "." line would end the message
			// early.
			ライタ.WriteLine(rawdata);
			// A line holding only "." ends the body, and the next reply tells whether the server
			// accepted the message.
			ライタ.WriteLine(".");

			応答 = リーダ.Read();

			if (応答 == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答.Count == 0 || 応答[0] == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答[0].StatusCode == 250) {
				// Going back to the before-transaction state lets another MAIL start a new message
				// on the same connection.
				ステート = SmtpState.メールトランザクション前;
			} else {
				throw new NotSupportedException(応答[0].ToString());
			}
		}

		/// <summary>
		/// QUIT送信
		/// </summary>
		private void QUIT() {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.QUIT() 開始");

			// With no connection there is nothing to say goodbye to, so QUIT does nothing.
			if (ステート == SmtpState.コネクション前) {
				return;
			}

			ライタ.WriteLine("QUIT");
			List<SmtpRecivedData> 応答 = リーダ.Read();

			if (応答 == null) { throw new NotSupportedException("応答がありませんでした"); }
			if (応答.Count == 0 || 応答[0] == null) { throw new NotSupportedException("応答がありませんでした"); }
			// 221 is the closing reply; only after it does the state go back to before-connection.
			if (応答[0].StatusCode == 221) {
				ステート = SmtpState.コネクション前;
			} else {
				throw new NotSupportedException(応答[0].ToString());
			}
		}

		/// <summary>
		/// 接続を切断
		/// </summary>
		public void Close() {
			JaldavanNetMailTraceSource.TraceSource.TraceEvent(TraceEventType.Verbose, 1, "SmtpTransporter.Close() 開始");

			// Unlike Dispose, this does not suppress finalization, so the finalizer still runs
			// later; it finds only null fields and the before-connection state.
			Dispose(true);
		}

		~SmtpTransporter() {
			// From the finalizer the disposing flag is false, so no QUIT is sent and no socket is
			// closed; only the fields and state are reset.
			Dispose(false);
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			// The finally block closes the connection and resets the fields and state even if QUIT
			// throws, so a later Open can run; the exception still reaches the caller.
			try {
				if (disposing) {
					// QUIT is sent only when a connection was established, so closing an unopened
					// transporter makes no network call.
					if (ステート != SmtpState.コネクション前) {
						QUIT();
					}

					// Reader and writer are disposed first, then the stream they share, and the
					// TcpClient last, in the finally block.
					if (リーダ != null) { リーダ.Dispose(); }
					if (ライタ != null) { ライタ.Dispose(); }
					if (ストリーム != null) { ストリーム.Close(); }
				}
			} finally {
				if (disposing && コネクション != null) { コネクション.Close(); }
				コネクション = null;
				ストリーム = null;
				リーダ = null;
				ライタ = null;
				// Resetting to the before-connection state is what lets Open run again on this
				// same object.
				ステート = SmtpState.コネクション前;
			}
		}

		/// <summary>
		/// コマンド引数から改行を取り除く
		/// </summary>
		private static string 改行除去(string value) {
			// Null passes through, so "MAIL FROM:" or "RCPT TO:" is sent with nothing after the
			// colon.
			if (value == null) { return null; }
			return value.Replace("\r", "").Replace("\n", "");
		}

		#region ネストしたクラス
		/// <summary>
		/// States in protocol order: before connection, after the greeting, ready for MAIL, after
		/// MAIL, and after at least one RCPT. The zero value is before-connection, so a new object
		/// starts in that state.
		/// </summary>
		enum SmtpState {
			コネクション前 = 0,
			コネクション後,
			メールトランザクション前,
			メールトランザクション開始後,
			RCPT後
		}

		#endregion
	}
}
