/*
 * Static byte-array utilities for building and reading binary payloads. PackBuffer writes each
 * segment as a 4-byte length from BitConverter followed by its bytes. UnPackBuffer walks that
 * layout back, cutting segments with GetSubBytes, so both sides must use the same byte order. The
 * other helpers join arrays without prefixes, render timestamps as fixed-format text or ASCII, and
 * convert ints with an explicit big-endian layout. They also flatten PointF arrays into 8-byte
 * pairs and compare arrays byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Drawing;

namespace Bamboo.ClientLib
{
	/// <summary>
	/// 字节数组帮助类
	/// </summary>
	public class BooBufferHelper
	{
		/// <summary>
		/// 组合字节数组
		/// </summary>
		/// <param name="appendBuffer"></param>
		/// <returns></returns>
		public static byte[] ConcatBuffer(params object[] appendBuffer)
		{
			// Every element must be a byte[]: the cast throws InvalidCastException for other
			// types, and a null element throws while the lengths are summed, before anything is
			// copied.
			int totalLength = 0;
			//计算总长度
			for (int i = 0; i < appendBuffer.Length; i++)
			{
				totalLength += ((byte[])appendBuffer[i]).Length;
			}
			// The result is sized once from the first pass, so the second pass only copies; e.g.
			// arrays of 2 and 3 bytes give a 5-byte result, with the second starting at offset 2.
			byte[] buffer = new byte[totalLength];
			int offset = 0;

			//合并字节数组
			for (int i = 0; i < appendBuffer.Length; i++)
			{
				byte[] tmpBuffer = (byte[])appendBuffer[i];
				tmpBuffer.CopyTo(buffer, offset);
				offset += tmpBuffer.Length;
			}

			return buffer;
		}

		/// <summary>
		/// 获取时间字节
		/// </summary>
		/// <param name="dt"></param>
		/// <returns></returns>
		public static byte[] GetTimeByte(DateTime dt)
		{
			// The fixed format always yields 19 characters, so the ASCII form is 19 bytes.
			string strTime = dt.ToString("yyyy-MM-dd HH:mm:ss");
			byte[] dtBytes = Encoding.ASCII.GetBytes(strTime);
			return dtBytes;
		}

		public static byte[] GetTimeByte(string strDt)
		{
			// DateTime.Parse throws FormatException for text it cannot read; parsable input is
			// normalized by re-formatting it through the DateTime overload.
			DateTime dtTime = DateTime.Parse(strDt);
			return GetTimeByte(dtTime);
		}

		/// <summary>
		/// 获取时间字符串
		/// </summary>
		/// <param name="dt"></param>
		/// <returns></returns>
		public static string GetTimeString(DateTime dt)
		{
			string strTime = dt.ToString("yyyy-MM-dd HH:mm:ss");
			return strTime;
		}

		public static string GetTimeString(string strDt)
		{
			DateTime dtTime = DateTime.Parse(strDt);
			return GetTimeString(dtTime);
		}

		/// <summary>
		/// 参数列表打包函数
		/// 如果参数为0长，则会打成个空位
		/// </summary>
		/// <param name="appendBuffer"></param>
		/// <returns></returns>
		public static byte[] PackBuffer(params object[] appendBuffer)
		{
			// Each entry costs a 4-byte length prefix plus its data, and a null entry costs only
			// the prefix. Example: ([1,2], null) gives 4+2+4 = 10 bytes.
			int totalLength = 0;

			//读取数组总长度
			for (int i = 0; i < appendBuffer.Length; i++)
			{
				if (appendBuffer[i] == null)
				{
					totalLength += 4;
				}
				else
				{
					//每一段数据都是 [前置4字节长度][数据]
					totalLength += ((byte[])appendBuffer[i]).Length + 4;
				}
			}
			byte[] buffer = new byte[totalLength];
			int offset = 0;

			//打包字节数组
			for (int i = 0; i < appendBuffer.Length; i++)
			{
				//支持对null的持续化
				if (appendBuffer[i] == null)
				{
					// A null entry is written as length 0 with no data. An empty array is also
					// written as length 0, so both come back from UnPackBuffer as null.
					BitConverter.GetBytes(0).CopyTo(buffer, offset);
					offset += 4;
				}
				else
				{
					byte[] tmpBuffer = (byte[])appendBuffer[i];
					// The prefix uses BitConverter, i.e. the machine's byte order, not the
					// big-endian layout of IntToByte.
					BitConverter.GetBytes(tmpBuffer.Length).CopyTo(buffer, offset);
					offset += 4;
					tmpBuffer.CopyTo(buffer, offset);
					offset += tmpBuffer.Length;
				}
			}

			return buffer;
		}

		/// <summary>
		/// 拆开数组，解包返回ArrayList
		/// </summary>
		/// <param name="buffer"></param>
		/// <returns></returns>
		public static ArrayList UnPackBuffer(byte[] buffer)
		{
			ArrayList al = new ArrayList();
			int curIndex = 0;

			// Reading stops when fewer than 4 bytes remain, so trailing bytes too short to hold a
			// prefix are dropped silently.
			while (curIndex + 4 <= buffer.Length)
			{
				//从Buffer读取段长度
				int subLen = BitConverter.ToInt32(buffer, curIndex);
				curIndex += 4;

				//将buffer分段
				al.Add(GetSubBytes(buffer, curIndex, subLen));
				// A prefix larger than the bytes left makes Array.Copy in GetSubBytes throw
				// ArgumentException rather than return a short segment.
				curIndex += subLen;
			}
			return al;
		}

		/// <summary>
		/// 将byte数组分段
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="starIndex"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		public static byte[] GetSubBytes(byte[] buffer, int starIndex, int length)
		{
			// Zero length maps to null, which is how UnPackBuffer restores the null and empty
			// segments that PackBuffer wrote as length 0.
			if (length == 0)
			{
				return null;  //如果数据长度为0，直接返回 NULL
			}
			// When the requested length equals the whole array, the same instance is returned
			// without copying, so the caller shares it with the source.
			if (buffer.Length == length)
			{
				return buffer;  //如果数组长度，等于分段长度，直接返回byte数组
			}

			byte[] vBuffer = new byte[length];
			Array.Copy(buffer, starIndex, vBuffer, 0, length);

			return vBuffer;
		}

		/// <summary>
		/// 将字节数据转换成int
		/// </summary>
		/// <param name="fileBytes"></param>
		/// <param name="starIndex"></param>
		/// <returns></returns>
		public static int ByteToInt(byte[] fileBytes, int starIndex)
		{
			// Reads four bytes big-endian, most significant first: bytes 00 00 01 02 give 258.
			int num = fileBytes[starIndex + 3] | (fileBytes[starIndex + 2] << 8) | (fileBytes[starIndex + 1] << 0x10) | (fileBytes[starIndex] << 0x18);
			return num;
		}

		/// <summary>
		/// 将INT转换成字节数组
		/// </summary>
		/// <param name="i"></param>
		/// <returns></returns>
		public static byte[] IntToByte(int i)
		{
			byte[] targets = new byte[4];

			// This is the inverse of ByteToInt: 258 becomes {0, 0, 1, 2}.
			targets[3] = (byte)(0xFF & i);
			targets[2] = (byte)((0xFF00 & i) >> 8);
			targets[1] = (byte)((0xFF0000 & i) >> 16);
			// The long mask keeps the top byte intact before the shift, and the byte cast keeps
			// only the low 8 bits of the result.
			targets[0] = (byte)((0xFF000000L & i) >> 24);
			return targets;

		}

		public static byte[] PointFToBuffer(PointF[] pointFs)
		{
			// Each point takes 8 bytes: X, then Y, each as a 4-byte float from BitConverter.
			byte[] buffer = new byte[pointFs.Length * 4 * 2];

			int index = 0;
			foreach (PointF p in pointFs)
			{
				BitConverter.GetBytes(p.X).CopyTo(buffer, index);
				index += 4;
				BitConverter.GetBytes(p.Y).CopyTo(buffer, index);
				index += 4;
			}

			return buffer;
		}

		public static PointF[] BufferToPointF(byte[] buffer)
		{
			// Null, or a length that is not a multiple of 8, returns null, and an empty array
			// yields an empty point array. Example: 16 bytes give 2 points.
			if (buffer != null && buffer.Length % 8 == 0)
			{
				PointF[] points = new PointF[buffer.Length / 8];

				int index = 0;
				int curIndex = 0;
				while(index < buffer.Length)
				{
					points[curIndex++] = new PointF(BitConverter.ToSingle(buffer, index),BitConverter.ToSingle(buffer, index + 4));
					index += 8;
				}
				return points;
			}
			else
			{
				return null;
			}
		}

		public static bool IsByteEquals(byte[] src, byte[] obj)
		{
			// Different lengths return false at once; equal lengths are compared byte by byte,
			// stopping at the first difference. A null argument throws.
			if (src.Length == obj.Length)
			{
				for (int i = 0; i < src.Length; i++)
				{
					if (src[i] != obj[i])
					{
						return false;
					}
				}
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
