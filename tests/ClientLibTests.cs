/*
 * xUnit tests for the client library cover byte-buffer packing and conversion, regex matches
 * collected into DataTables, and HTML tag removal. They also run the HTTP helpers against a
 * LocalServer on a loopback port. After each call, the HTTP tests check what the server recorded,
 * such as method, headers and body. Encrypted bodies are decrypted with SecurityHelper.key.
 * Parallel test runs are disabled for the whole assembly, so tests that set HttpContext.Current or
 * append to the same log files never overlap.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Bamboo.ClientLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bamboo.Tests
{
    public class ClientLibTests
    {
        /// <summary>
        /// Used to produce the GB2312 reply in the page-download test.
        /// </summary>
        private static readonly Encoding GB2312 = Encoding.GetEncoding("gb2312");

        private static byte[] Bytes(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Reverses DESEncoder. DES.Create defaults to CBC with PKCS7 padding, and the same key
        /// bytes are used as key and IV, so TransformFinalBlock strips the padding and yields the
        /// original UTF-8 text.
        /// </summary>
        private static string DesDecrypt(byte[] data)
        {
            byte[] key = Encoding.ASCII.GetBytes(SecurityHelper.key);
            using (DES des = DES.Create())
            {
                return Encoding.UTF8.GetString(des.CreateDecryptor(key, key).TransformFinalBlock(data, 0, data.Length));
            }
        }

        [Fact]
        public void ConcatBufferJoinsAndIsByteEqualsCompares()
        {
            // The empty middle array adds nothing, so joined is {1,2,3}.
            byte[] joined = BooBufferHelper.ConcatBuffer(new byte[] { 1, 2 }, new byte[0], new byte[] { 3 });

            Assert.True(BooBufferHelper.IsByteEquals(new byte[] { 1, 2, 3 }, joined));
            // Same length but a different last byte must compare unequal.
            Assert.False(BooBufferHelper.IsByteEquals(new byte[] { 1, 2, 4 }, joined));
            // A shorter array with a matching prefix is also unequal, so length is part of
            // equality.
            Assert.False(BooBufferHelper.IsByteEquals(new byte[] { 1, 2 }, joined));
        }

        [Fact]
        public void PackBufferRoundTripsFieldsAndNull()
        {
            byte[] packed = BooBufferHelper.PackBuffer(Bytes("ab"), null, Bytes("c"));

            // Each field is a 4-byte little-endian length followed by its bytes. "ab" gives
            // 2,0,0,0,97,98. The null field gives length 0 with no bytes, and "c" gives
            // 1,0,0,0,99.
            Assert.Equal(new byte[] { 2, 0, 0, 0, 97, 98, 0, 0, 0, 0, 1, 0, 0, 0, 99 }, packed);
            ArrayList fields = BooBufferHelper.UnPackBuffer(packed);
            Assert.Equal(3, fields.Count);
            Assert.Equal(Bytes("ab"), fields[0]);
            // A zero length unpacks to null rather than an empty array, so a null field survives
            // the round trip.
            Assert.Null(fields[1]);
            Assert.Equal(Bytes("c"), fields[2]);
            // GetSubBytes takes a start and a count. Offset 5 is 98 ('b'), followed by the 0 that
            // begins the null field's length.
            Assert.Equal(new byte[] { 98, 0 }, BooBufferHelper.GetSubBytes(packed, 5, 2));
        }

        [Fact]
        public void TimeIsFormattedAsTextAndAsciiBytes()
        {
            DateTime dt = new DateTime(2026, 3, 4, 17, 5, 9);

            // Both overloads give a 24-hour yyyy-MM-dd HH:mm:ss text. The string overload parses
            // its input first, so the 'T' form is accepted.
            Assert.Equal("2026-03-04 17:05:09", BooBufferHelper.GetTimeString(dt));
            Assert.Equal("2026-03-04 17:05:09", BooBufferHelper.GetTimeString("2026-03-04T17:05:09"));
            // GetTimeByte gives the ASCII bytes of the same 19-character text.
            Assert.Equal(Encoding.ASCII.GetBytes("2026-03-04 17:05:09"), BooBufferHelper.GetTimeByte(dt));
            Assert.Equal(Encoding.ASCII.GetBytes("2026-03-04 17:05:09"), BooBufferHelper.GetTimeByte("2026-03-04T17:05:09"));
        }

        [Fact]
        public void IntToByteIsBigEndianAndByteToIntReadsItBack()
        {
            // Most significant byte first: 0x01020304 gives 1,2,3,4, and -2 in two's complement
            // gives FF FF FF FE.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, BooBufferHelper.IntToByte(0x01020304));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFE }, BooBufferHelper.IntToByte(-2));

            // The leading byte checks that ByteToInt honours its offset and reads the four bytes
            // from index 1.
            byte[] buffer = BooBufferHelper.ConcatBuffer(new byte[] { 9 }, BooBufferHelper.IntToByte(-123456789));
            Assert.Equal(-123456789, BooBufferHelper.ByteToInt(buffer, 1));
        }

        [Fact]
        public void PointFsRoundTripAndBadLengthGivesNull()
        {
            PointF[] points = { new PointF(1.5f, -2f), new PointF(3f, 4.25f) };

            // Each point takes 8 bytes, so two points give 16.
            byte[] buffer = BooBufferHelper.PointFToBuffer(points);
            Assert.Equal(16, buffer.Length);
            Assert.Equal(points, BooBufferHelper.BufferToPointF(buffer));
            // 12 bytes is not a whole number of 8-byte points, so the result is null instead of a
            // partial array.
            Assert.Null(BooBufferHelper.BufferToPointF(new byte[12]));
        }

        [Fact]
        public void GetMatchStringsListsMatchesOfAllPatternsByIndex()
        {
            string html = "<img src=\"http://img.example/a/1.jpg\"> <b>x</b> <img src=\"http://img.example/2.png\">";

            // Rows come from all patterns together, ordered by position in the text rather than by
            // pattern. The empty third pattern adds no rows, as the count of 3 shows.
            DataTable dt = MatchHelper.GetMatchStrings(html, new[] { Patterns.ImgUrl, "<b>", "" });

            Assert.Equal(3, dt.Rows.Count);
            // For ImgUrl the result is the URL alone, not the whole img tag.
            Assert.Equal("http://img.example/a/1.jpg", dt.Rows[0]["result"]);
            Assert.Equal("<b>", dt.Rows[1]["result"]);
            Assert.Equal("http://img.example/2.png", dt.Rows[2]["result"]);
            Assert.Equal(Patterns.ImgUrl, dt.Rows[2]["pattern"]);
            // The index column is where the URL starts, not where its img tag starts.
            Assert.Equal(html.IndexOf("http://img.example/2"), dt.Rows[2]["index"]);
        }

        [Fact]
        public void GetMatchStringsWithGroupsFillsGroupColumnsAndFlag()
        {
            string text = "mail bob@mail.example, see http://img.example/1.jpg";

            // The row for the .jpg at the very end of the text shows that the spaces around | are
            // not matched literally. The blank group name " " is ignored.
            DataTable dt = MatchHelper.GetMatchStrings(text, new[] { @"(?<img>http://\S+?\.jpg) | (?<mail>\w+@\w+\.example)" }, new[] { "img", "mail", " " });

            // The four fixed columns come first, then one column per non-blank group name.
            Assert.Equal(new[] { "index", "pattern", "result", "flag", "img", "mail" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The mail match comes first because it occurs earlier in the text. flag names the
            // group that matched, and the group that took no part is stored as an empty string.
            Assert.Equal("mail", dt.Rows[0]["flag"]);
            Assert.Equal("bob@mail.example", dt.Rows[0]["mail"]);
            Assert.Equal("", dt.Rows[0]["img"]);
            Assert.Equal("img", dt.Rows[1]["flag"]);
            Assert.Equal("http://img.example/1.jpg", dt.Rows[1]["img"]);
        }

        [Fact]
        public void RemoveHtmlTagLeavesTheText()
        {
            // Tags and CR/LF are removed, and so is the lone '>', which is why "1 > 0" becomes "1
            // 0" with two spaces.
            Assert.Equal("Hello Bamboo, 1  0", MatchHelper.RemoveHtmlTag("<div>\r\n<p class=\"a\">Hello <b>Bamboo</b>, 1 > 0</p>\r\n</div>\r\n"));
        }

        [Fact]
        public void PostDataSendsDesEncryptedOrPlainBodyAndReadsReply()
        {
            // The server answers every request with the UTF-8 bytes of the same text.
            using (LocalServer server = new LocalServer(ctx => Bytes("收到")))
            {
                // The string overload encrypts its text and returns the reply decoded as UTF-8.
                Assert.Equal("收到", WebRequestHelper.PostData(server.Url, "hello"));
                Assert.Equal("POST", server.Request.HttpMethod);
                Assert.StartsWith("multipart/form-data", server.Request.ContentType);
                // The 5 bytes of "hello" are padded to one 8-byte DES block, so the body is
                // ciphertext rather than the text.
                Assert.Equal(8, server.Body.Length);
                Assert.Equal("hello", DesDecrypt(server.Body));

                WebRequestHelper.PostData(server.Url, Bytes("bytes"));
                Assert.Equal("bytes", DesDecrypt(server.Body));

                // Passing false skips encryption, so the body is the plain UTF-8 bytes.
                WebRequestHelper.PostData(server.Url, "plain", false);
                Assert.Equal(Bytes("plain"), server.Body);
            }
            // With nothing listening on the port, PostData returns the string "error" instead of
            // throwing.
            Assert.Equal("error", WebRequestHelper.PostData(LocalServer.NoServerUrl(), "hello"));
        }

        [Fact]
        public void PostDataReturnBytesReadsTheWholeReply()
        {
            // A 25000-byte reply with a repeating 0..250 pattern, so any truncated or reordered
            // read fails the equality check.
            byte[] reply = new byte[25000];
            for (int i = 0; i < reply.Length; i++)
            {
                reply[i] = (byte)(i % 251);
            }
            using (LocalServer server = new LocalServer(ctx => reply))
            {
                Assert.Equal(reply, WebRequestHelper.PostDataReturnBytes(server.Url, Bytes("hello")));
                Assert.Equal("hello", DesDecrypt(server.Body));
            }
            // On connection failure the byte overload returns null.
            Assert.Null(WebRequestHelper.PostDataReturnBytes(LocalServer.NoServerUrl(), Bytes("hello")));
        }

        [Fact]
        public void GetContentStringDecodesEncodingAndEntities()
        {
            using (LocalServer server = new LocalServer(ctx => GB2312.GetBytes("<p>中文 &amp; &lt;b&gt;</p>")))
            {
                // The reply is decoded with the given encoding and then HTML-decoded: &amp;
                // becomes & and &lt;b&gt; becomes <b>.
                Assert.Equal("<p>中文 & <b></p>", WebRequestHelper.getContentString(server.Url, GB2312));
                Assert.Equal("GET", server.Request.HttpMethod);
            }
            // On failure this helper returns an empty string, unlike the post helpers.
            Assert.Equal("", WebRequestHelper.getContentString(LocalServer.NoServerUrl(), GB2312));
        }

        [Fact]
        public void GetAppleContentStringSendsStoreHeadersAndUnzipsReply()
        {
            // The GZipStream is disposed before ToArray so that its trailer is written into ms.
            Func<HttpListenerContext, byte[]> gzip = ctx =>
            {
                MemoryStream ms = new MemoryStream();
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                {
                    byte[] page = Bytes("<b>应用 &amp; 商店</b>");
                    gz.Write(page, 0, page.Length);
                }
                return ms.ToArray();
            };
            using (LocalServer server = new LocalServer(gzip))
            {
                // The helper unzips the gzip reply, decodes it as UTF-8 and decodes the entities.
                Assert.Equal("<b>应用 & 商店</b>", WebRequestHelper.getAppleContentString(server.Url, Encoding.UTF8));
                // The request headers and the gzip Accept-Encoding the helper must send are
                // compared as exact text.
                Assert.StartsWith("iTunes/10.1.1", server.Request.UserAgent);
                Assert.Equal("143465-19,12", server.Request.Headers["X-Apple-Store-Front"]);
                Assert.Equal("28800", server.Request.Headers["X-Apple-Tz"]);
                Assert.Equal("gzip", server.Request.Headers["Accept-Encoding"]);
            }
        }

        [Fact]
        public void HttpsPostDataPostsFormAndKeepsCookies()
        {
            using (LocalServer server = new LocalServer(ctx =>
            {
                // The Set-Cookie reply lets the cookie overload be checked for storing the session
                // cookie and sending it back.
                ctx.Response.AppendHeader("Set-Cookie", "sid=abc; path=/");
                return Bytes("{\"ok\":1}");
            }))
            {
                // The overload without a cookie container posts the form bytes unencrypted, as a
                // browser-like form request.
                Assert.Equal("{\"ok\":1}", WebRequestHelper.HttpsPostData(server.Url, Bytes("a=1&b=2")));
                Assert.Equal("POST", server.Request.HttpMethod);
                Assert.StartsWith("Mozilla/5.0", server.Request.UserAgent);
                Assert.Equal("application/x-www-form-urlencoded; charset=UTF-8", server.Request.ContentType);
                Assert.Equal("application/json, text/javascript, */*", server.Request.Headers["Accept"]);
                Assert.Equal(Bytes("a=1&b=2"), server.Body);

                CookieContainer cookies = new CookieContainer();
                // The ref container collects the sid cookie from this reply.
                Assert.Equal("{\"ok\":1}", WebRequestHelper.HttpsPostData(server.Url, Bytes("c=3"), ref cookies));
                Assert.Equal("abc", cookies.GetCookies(new Uri(server.Url))["sid"].Value);
                Assert.Equal("{\"ok\":1}", WebRequestHelper.HttpsPostData(server.Url, Bytes("d=4"), ref cookies));
                // The third call sends back the cookie stored by the second, so the same container
                // carries state across calls.
                Assert.Equal("sid=abc", server.Request.Headers["Cookie"]);
            }
            CookieContainer none = new CookieContainer();
            // Both overloads return "error" when the connection fails.
            Assert.Equal("error", WebRequestHelper.HttpsPostData(LocalServer.NoServerUrl(), Bytes("a=1")));
            Assert.Equal("error", WebRequestHelper.HttpsPostData(LocalServer.NoServerUrl(), Bytes("a=1"), ref none));
        }
    }
}
