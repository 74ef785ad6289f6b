/*
 * Encrypts a byte array with DES in CBC mode with PKCS7 padding. The ASCII bytes of the given key
 * serve as both the key and the initialization vector. The static key field holds an 8-character
 * key.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Bamboo.ClientLib
{
	/// <summary>
	/// 加密帮助类
	/// </summary>
	public class SecurityHelper
	{
		/// <summary>
		/// DES密钥，8个ASCII字符
		/// </summary>
		public static string key = "Bamboo08";

		/// <summary>
		/// DES加密（CBC，PKCS7填充，密钥同时作为向量）
		/// </summary>
		/// <param name="buffer">要加密的数据</param>
		/// <param name="key">8位密钥</param>
		/// <returns>加密后的字节数组</returns>
		public static byte[] DESEncoder(byte[] buffer, string key)
		{
			// DES takes exactly 8 key and IV bytes, so a key that is not 8 ASCII characters makes
			// CreateEncryptor throw.
			byte[] keyBytes = Encoding.ASCII.GetBytes(key);

			using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
			using (MemoryStream ms = new MemoryStream())
			{
				des.Mode = CipherMode.CBC;
				des.Padding = PaddingMode.PKCS7;
				using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(keyBytes, keyBytes), CryptoStreamMode.Write))
				{
					cs.Write(buffer, 0, buffer.Length);
				}
				// The inner using closes the CryptoStream, which writes the final padded block.
				// PKCS7 always pads, so 5 input bytes give 8 bytes of output and 8 give 16.
				return ms.ToArray();
			}
		}
	}
}
