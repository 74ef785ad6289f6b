/*
 * Sends HTTP requests and returns response bodies as text or bytes. The PostData overloads UTF-8
 * encode strings where needed and optionally pass the bytes through SecurityHelper.DESEncoder.
 * They then post the bytes and read the reply as UTF-8, turning any failure inside the request
 * into the string "error". PostDataReturnBytes always encodes first and collects the binary reply
 * through the internal BufferInfo accumulator. The GET helpers return HTML-decoded text, one of
 * them reading a gzip-compressed body sent with fixed request headers. The HTTPS posts send
 * form-encoded bodies, and one shares a CookieContainer across calls so session cookies carry
 * over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.IO.Compression;

namespace Bamboo.ClientLib
{
	/// <summary>
	/// 进行接口请求的一个帮助类
	/// </summary>
	public class WebRequestHelper
	{
		/// <summary>
		/// Post数据到指定网站服务器，并返回数据
		/// </summary>
		/// <param name="url">指定地址</param>
		/// <param name="buffer">要Post的数据</param>
		/// <returns></returns>
		public static string PostData(string url, byte[] buffer)
		{
			// This overload defaults to encoding the payload, so callers that need the raw bytes
			// sent must use the three-argument overload.
			return PostData(url, buffer, true);
		}

		/// <summary>
		/// Post数据到指定网站服务器，并返回数据
		/// </summary>
		/// <param name="url">地址</param>
		/// <param name="buffer">要Post的数据</param>
		/// <param name="isDESEncoder">是否要DES加密</param>
		/// <returns></returns>
		public static string PostData(string url, byte[] buffer, bool isDESEncoder)
		{
			// The encoding runs outside the try, so a failure there propagates to the caller
			// instead of becoming "error".
			if (isDESEncoder)
			{
				//进行DES加密
				buffer = SecurityHelper.DESEncoder(buffer, SecurityHelper.key);
			}

			WebRequest webRequest;
			WebResponse webResponse;

			string strResult = "";
			try
			{
				// Create a request using a URL that can receive a post. 

				webRequest = WebRequest.Create(url);
				webRequest.Method = "POST";
				webRequest.ContentType = "multipart/form-data; boundary=boundary";
				// ContentLength is taken after the optional encoding, so it matches the bytes
				// actually written.
				webRequest.ContentLength = buffer.Length;

				using (Stream streamOut = webRequest.GetRequestStream())
				{
					streamOut.Write(buffer, 0, buffer.Length);
				}

				webResponse = webRequest.GetResponse();
				StreamReader sr = new StreamReader(webResponse.GetResponseStream(), System.Text.Encoding.UTF8);
				strResult = sr.ReadToEnd();

				sr.Close();
				webResponse.Close();
			}
			catch
			{
				// Any failure, from connecting to reading, yields the literal "error", which a
				// caller cannot tell apart from a server body that reads "error".
				strResult = "error";
			}

			return strResult;
		}

		/// <summary>
		/// Post数据到指定网站服务器，并返回数据
		/// </summary>
		/// <param name="url"></param>
		/// <param name="strBuffer"></param>
		/// <returns></returns>
		public static string PostData(string url, string strBuffer)
		{
			// The UTF-8 bytes go through the same encoding path as the byte[] overload.
			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strBuffer);
			return PostData(url, buffer, true);
		}

		/// <summary>
		/// Post数据到指定网站服务器，并返回数据
		/// </summary>
		/// <param name="url"></param>
		/// <param name="strBuffer"></param>
		/// <returns></returns>
		public static string PostData(string url, string strBuffer, bool isDESEncoder)
		{
			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strBuffer);
			return PostData(url, buffer, isDESEncoder);
		}


		/// <summary>
		/// 获取指定uri的内容
		/// </summary>
		/// <param name="url">uri</param>
		/// <param name="encoding">指定编码</param>
		/// <returns></returns>
		public static string getContentString(string url, System.Text.Encoding encoding)
		{
			try
			{
				HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(url);
				// Follows up to 100 redirects before the request fails.
				httpRequest.MaximumAutomaticRedirections = 100;
				WebResponse webResponse = httpRequest.GetResponse();
				Stream stream = webResponse.GetResponseStream();
				StreamReader streamReader = new StreamReader(stream, encoding);
				string strResult = streamReader.ReadToEnd();
				streamReader.Close();
				stream.Close();
				webResponse.Close();

				// The body is HTML-decoded before it is returned; any exception yields an empty
				// string instead.
				return HttpUtility.HtmlDecode(strResult);
			}
			catch{
				return String.Empty;
			}
		}

		/// <summary>
		/// 获取指定uri的内容
		/// </summary>
		/// <param name="url">uri</param>
		/// <param name="encoding">指定编码</param>
		/// <returns></returns>
		public static string getAppleContentString(string url, System.Text.Encoding encoding)
		{
            HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(url);

            //UA信息    UserAgent Code
            httpRequest.UserAgent = "iTunes/10.1.1 (Windows; Microsoft Windows XP Professional Service Pack 2 (Build 2600)) AppleWebKit/533.19.4";
            //使用自动跳转功能
            httpRequest.AllowAutoRedirect = true;
            httpRequest.Headers.Add("X-Apple-Store-Front", "143465-19,12");
            httpRequest.Headers.Add("X-Apple-Tz", "28800");
            // Asking for gzip pairs with the GZipStream below, which always treats the body as
            // compressed, so a plain reply fails when it is read.
            httpRequest.Headers.Add("Accept-Encoding", "gzip");
            httpRequest.Headers.Add("Accept-Language", "zh-cn, zh;");
            httpRequest.ContentType = "";

			// There is no try/catch here, so network and decompression errors reach the caller,
			// unlike in getContentString.
			WebResponse webResponse = httpRequest.GetResponse();

			Stream stream = webResponse.GetResponseStream();
			Stream gzStream = new GZipStream(stream, CompressionMode.Decompress);


			StreamReader streamReader = new StreamReader(gzStream, encoding);
			string strResult = streamReader.ReadToEnd();
			streamReader.Close();

			stream.Close();
			gzStream.Close();
			webResponse.Close();

			return HttpUtility.HtmlDecode(strResult);
		}

		/// <summary>
		/// Post数据到指定网站服务器，并返回原始数据
		/// </summary>
		/// <param name="url">指定地址</param>
		/// <param name="buffer">要Post的数据</param>
		/// <returns></returns>
		public static byte[] PostDataReturnBytes(string url, byte[] buffer)
		{
			// Encoding always happens here, with no overload to skip it, and the encoded length is
			// what is sent as ContentLength.
			buffer = SecurityHelper.DESEncoder(buffer, SecurityHelper.key);

			byte[] resultBuffer = null;

			try
			{
				// Create a request using a URL that can receive a post. 

				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				httpWebRequest.Method = "POST";
				httpWebRequest.ContentType = "multipart/form-data";
				httpWebRequest.ContentLength = buffer.Length;
				// Timeout is in milliseconds, so 100000 is 100 seconds.
				httpWebRequest.Timeout = 100000; 
				httpWebRequest.AllowAutoRedirect = true;

				using (Stream streamOut = httpWebRequest.GetRequestStream())
				{
					streamOut.Write(buffer, 0, buffer.Length);
				}

				HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				using (Stream iStream = webResponse.GetResponseStream())
				{
					BufferInfo bufferInfo = new BufferInfo();

					// The response is read in 10240-byte chunks until Read returns 0.
					resultBuffer = new byte[10240];
					int receLen = 0;
					receLen = iStream.Read(resultBuffer, 0, 10240);

					while (receLen > 0)
					{
						bufferInfo.AppendBuffer(BooBufferHelper.GetSubBytes(resultBuffer, 0, receLen));
						// A fresh array is needed on each pass because GetSubBytes hands back the
						// same array when a read fills all 10240 bytes; reusing it would overwrite
						// the chunk already stored. receLen is always above 0 here, so GetSubBytes
						// never returns null.
						resultBuffer = new byte[10240];
						receLen = iStream.Read(resultBuffer, 0, 10240);
					}

					webResponse.Close();

					// An empty response yields an empty array rather than null; null comes only
					// from the catch.
					resultBuffer = bufferInfo.Buffer;
				}
				webResponse.Close();
			}
			catch
			{
				resultBuffer = null;
			}

			return resultBuffer;
		}


		#region HTTPS

		public static string HttpsPostData(string url, byte[] buffer)
		{
			string strResult = "";

			try
			{
				// This is a process-wide ServicePointManager setting, so it also affects later
				// requests made elsewhere. It stops the client from waiting for a 100-Continue
				// reply before sending the body.
				ServicePointManager.Expect100Continue = false;

				// Create a request using a URL that can receive a post. 
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				httpWebRequest.Method = "POST";
				httpWebRequest.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 6.1; zh-CN; rv:1.9.2.8) Gecko/20100722 Firefox/3.6.8";
				httpWebRequest.Accept = "application/json, text/javascript, */*";
				httpWebRequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";

				// The buffer is sent as given, with no encoding; a null buffer throws here and the
				// method returns "error".
				httpWebRequest.ContentLength = buffer.Length;

				using (Stream streamOut = httpWebRequest.GetRequestStream())
				{
					streamOut.Write(buffer, 0, buffer.Length);
				}

				WebResponse webResponse = httpWebRequest.GetResponse();
				StreamReader sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
				strResult = sr.ReadToEnd();

				sr.Close();
				webResponse.Close();
			}
			catch
			{
				strResult = "error";
			}

			return strResult;
		}

		public static string HttpsPostData(string url, byte[] buffer, ref CookieContainer cookieContainer)
		{
			string strResult = "";

			try
			{
				ServicePointManager.Expect100Continue = false;

				// Create a request using a URL that can receive a post. 
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
				httpWebRequest.Method = "POST";
				httpWebRequest.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 6.1; zh-CN; rv:1.9.2.8) Gecko/20100722 Firefox/3.6.8";
				httpWebRequest.Accept = "application/json, text/javascript, */*";
				httpWebRequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";

				// The shared container both supplies cookies to send and receives any cookies the
				// response sets, so reusing it across calls keeps a session.
				httpWebRequest.CookieContainer = cookieContainer;

				// A null buffer sends the POST without writing a body.
				if (buffer != null)
				{
					httpWebRequest.ContentLength = buffer.Length;

					using (Stream streamOut = httpWebRequest.GetRequestStream())
					{
						streamOut.Write(buffer, 0, buffer.Length);
					}
				}
					
				HttpWebResponse webResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				// Replaces the response's cookie list with the container's cookies for the request
				// URI; only the body text is returned.
				webResponse.Cookies = cookieContainer.GetCookies(httpWebRequest.RequestUri);

				StreamReader sr = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
				strResult = sr.ReadToEnd();

				sr.Close();
				webResponse.Close();
			}
			catch
			{
				strResult = "error";
			}

			return strResult;
		}
		#endregion
	}


	/// <summary>
	/// 缓存存储拓展类，提供字节型数据缓存
	/// </summary>
	internal class BufferInfo
	{
		/// <summary>
		/// 构造函数
		/// </summary>
		public BufferInfo()
		{
		}

		/// <summary>
		/// 总长度
		/// </summary>
		private int totalLength = 0;

		/// <summary>
		/// 字节缓存
		/// </summary>
		private byte[] buffer = new byte[0];

		/// <summary>
		/// 缓存list
		/// </summary>
		private ArrayList al = new ArrayList();

		/// <summary>
		/// 获取缓存数据
		/// </summary>
		/// <returns></returns>
		public byte[] Buffer
		{
			get
			{
				// FlushBuffer rebuilds from all stored chunks without clearing them, so each read
				// returns the full concatenation. With no chunks, the initial empty array is
				// returned.
				if (al.Count > 0)
				{
					//只有当缓存有数据流入，才进行处理
					FlushBuffer();
				}

				return this.buffer;
			}
		}

		/// <summary>
		/// 增加字节数组
		/// </summary>
		/// <param name="appendBuffer"></param>
		public void AppendBuffer(byte[] appendBuffer)
		{
			//缓存该字节数组
			al.Add(appendBuffer);
			//累加长度
			totalLength += appendBuffer.Length;
		}

		/// <summary>
		/// 刷新缓存区
		/// </summary>
		public void FlushBuffer()
		{
			// The array is sized from the running total kept by AppendBuffer; e.g. chunks of 10240
			// and 500 bytes give 10740 bytes, with the second chunk copied at offset 10240.
			buffer = new byte[totalLength];
			int offset = 0;

			//合并字节数组
			for (int i = 0; i < al.Count; i++)
			{
				byte[] tmpBuffer = (byte[])al[i];
				tmpBuffer.CopyTo(buffer, offset);
				offset += tmpBuffer.Length;
			}
		}
	}
}
