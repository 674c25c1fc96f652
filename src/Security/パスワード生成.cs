using System;
using System.Text;
using System.Security.Cryptography;

namespace Jaldavan.Security
{
    /// <summary>
    /// Builds random passwords from a chosen character set.
    /// </summary>
    public static class パスワード生成
    {

        /// <summary>
        /// 指定された桁数のパスワードを、a-zA-Z0-9で作成します
        /// </summary>
        /// <param name="桁数">作成するパスワードの桁数、1以上</param>
        /// <returns>作成されたパスワード</returns>
        public static string GetPassword(int 桁数)
        {
            // 生成に使う文字列
            string charpool = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // The default set has 62 characters.
            return パスワード生成.GetPassword(桁数, charpool);
        }

        /// <summary>
        /// 指定された桁数のパスワードを指定された文字列で作成します
        /// </summary>
        /// <param name="桁数">作成するパスワードの桁数、1以上</param>
        /// <param name="生成用文字列">生成に使う文字列</param>
        /// <returns>作成されたパスワード</returns>
        public static string GetPassword(int 桁数, string 生成用文字列)
        {
            // 長さは0以下にできない
            if (桁数 <= 0)
            {
                // A length of zero or less is refused, so the password has at least one character.
                throw new ArgumentException("桁数は1以上を指定してください");
            }

            // nullは利用できない
            if (生成用文字列 == null)
            {
                // An empty character set passes this check but makes the remainder by its length
                // throw DivideByZeroException.
                throw new ArgumentNullException("生成用文字列");
            }


            // 生成されたパスワード結果
            StringBuilder RetPassword = new StringBuilder();

            // 取得したランダムな値を番号に直す用
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            byte[] bytes = new byte[桁数];
            // Each character uses one random byte from the cryptographic generator, or a new
            // draw where that byte would favour the first characters of the set.
            rng.GetBytes(bytes);
            rng.Dispose();


            foreach (byte value in bytes)
            {
                int num = value;
                // 256を長さで割った余りの分だけ先頭の文字が出やすくなるため、
                // その範囲に入ったバイトは偏りのない乱数で引き直す
                if (num >= 256 - 256 % 生成用文字列.Length)
                {
                    num = RandomNumberGenerator.GetInt32(生成用文字列.Length);
                }
                // そのままにするとchar型以上になる可能性があるため
                // 生成用文字列の長さで割った
                // 余りで処理する
                RetPassword.Append(生成用文字列[num % 生成用文字列.Length]);
            }
            
            return RetPassword.ToString();

        }
    }
}
