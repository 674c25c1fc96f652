/*
 * Checks the text helpers that mail headers depend on. It covers how address collections print in
 * display and header form, the Japanese text conversions and Base64, that each conversion refuses
 * null, and that the password generator keeps to its length and character set.
 */
using System;
using Jaldavan.Security;
using Jaldavan.Text;
using Xunit;

namespace Jaldavan.Net.Mail.Tests
{
    public class HelperTests
    {
        [Fact]
        public void Addresses_JoinDisplayAndHeaderForms()
        {
            MailAddressCollection addresses = new MailAddressCollection();
            addresses.Add(new MailAddress("a@example.com", "日本語"));
            addresses.Add("b@example.com");

            // Each address prints as name, space, then the bracketed address, with entries joined
            // by ", ". An address with no display name still gets the space, which gives the
            // double space before the second entry.
            Assert.Equal("日本語 <a@example.com>,  <b@example.com>", addresses.ToString());
            // The header form only swaps the display name for an encoded word; the bare address
            // stays as it is.
            Assert.Equal("=?ISO-2022-JP?B?GyRCRnxLXDhsGyhC?= <a@example.com>,  <b@example.com>", addresses.ToSmtpString());
            Assert.Equal("", new MailAddressCollection().ToString());
        }

        [Fact]
        public void TextConvert_ConvertsJapaneseText()
        {
            Assert.Equal(new byte[] { 0x93, 0xFA, 0x96, 0x7B, 0x8C, 0xEA }, TextConvert.ToSjis("日本語"));
            Assert.Equal("\u001b$BF|K\\8l\u001b(B", TextConvert.UnicodeStringToJIS("日本語"));
            Assert.Equal("GyRCRnxLXDhsGyhC", TextConvert.UnicodeStringToJisBase64("日本語"));
            Assert.Equal("=?ISO-2022-JP?B?GyRCRnxLXDhsGyhC?=", TextConvert.UnicodeStringToJisBase64BEncodingString("日本語"));
            // Bytes 0 and 1 must survive the string round trip: 0x00 0x01 is 16 bits, padded to
            // three 6-bit groups 0, 0 and 4, which read as "AAE" plus one "=".
            Assert.Equal("AAE=", TextConvert.StringToBase64(TextConvert.BytesToString(new byte[] { 0, 1 })));
        }

        [Fact]
        public void TextConvert_RefusesNull()
        {
            Assert.Throws<ArgumentNullException>(() => TextConvert.ToSjis(null));
            Assert.Throws<ArgumentNullException>(() => TextConvert.UnicodeStringToJIS(null));
            Assert.Throws<ArgumentNullException>(() => TextConvert.UnicodeStringToJisBase64(null));
            Assert.Throws<ArgumentNullException>(() => TextConvert.UnicodeStringToJisBase64BEncodingString(null));
            Assert.Throws<ArgumentNullException>(() => TextConvert.StringToBase64(null));
            Assert.Throws<ArgumentNullException>(() => TextConvert.BytesToString(null));
        }

        [Fact]
        public void Passwords_UseTheGivenSetAndLength()
        {
            Assert.Matches("^[a-zA-Z0-9]{12}$", パスワード生成.GetPassword(12));
            Assert.Matches("^[xy]{40}$", パスワード生成.GetPassword(40, "xy"));
            // A third of this set is "a", so about 1000 of 3000; a byte's remainder by 192 gives 1500.
            string third = パスワード生成.GetPassword(3000, new string('a', 64) + new string('b', 128));
            // Splitting on 'a' yields one more piece than there are 'a's. With 3000 draws at one
            // in three, the spread is about 26, so 800 to 1200 passes a fair pick and fails the
            // biased 1500.
            Assert.InRange(third.Split('a').Length - 1, 800, 1200);
            Assert.Matches("^[a-zA-Z0-9]{70}$", MimeMultipart.CreateBoundary());

            Assert.Throws<ArgumentException>(() => パスワード生成.GetPassword(0));
            Assert.Throws<ArgumentNullException>(() => パスワード生成.GetPassword(5, null));
        }
    }
}
