/*
 * Makes MIME multipart boundary strings by passing a length of 70 and an alphabet of ASCII letters
 * and digits to パスワード生成.GetPassword.
 */
using Jaldavan.Security;

namespace Jaldavan.Net.Mail {
	public static class MimeMultipart {
		/// <summary>
		/// バウンダリを作成する
		/// </summary>
		/// <returns>バウンダリ文字列</returns>
		public static string CreateBoundary() {
			const string Passwordchar = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			return パスワード生成.GetPassword(70, Passwordchar);
		}
	}
}
