/*
 * Fetches the page at the first argument, prints its image links and tag-stripped text, then posts
 * a packed byte buffer back to the same URL and prints the reply.
 */
using System;
using System.Data;
using System.Text;
using Bamboo.ClientLib;

namespace Bamboo.ClientExample
{
	/// <summary>
	/// 示例：读取一个网页，列出其中的图片链接和纯文本，再把两个字段打包加密后Post回去
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// Requires at least one command-line argument.
			string url = args[0];
			string html = WebRequestHelper.getContentString(url, Encoding.UTF8);

			foreach (DataRow row in MatchHelper.GetMatchStrings(html, new string[] { Patterns.ImgUrl }).Rows)
			{
				Console.WriteLine("link: " + row["result"]);
			}
			Console.WriteLine("text: " + MatchHelper.RemoveHtmlTag(html));

			// Packs the UTF-8 text together with bytes derived from the current local time.
			byte[] buffer = BooBufferHelper.PackBuffer(Encoding.UTF8.GetBytes("bamboo"), BooBufferHelper.GetTimeByte(DateTime.Now));
			Console.WriteLine("reply: " + WebRequestHelper.PostData(url, buffer));
		}
	}
}
